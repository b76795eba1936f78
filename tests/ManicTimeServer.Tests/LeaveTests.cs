using System.Net;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json.Linq;

namespace ManicTimeServer.Tests;

/// <summary>
/// A server whose database holds two leave types (the first commit has no page that makes them, so they are written
/// into the database as the program stores them, between <c>initdb</c> and the start).
/// </summary>
public sealed class LeaveFixture : IAsyncLifetime
{
	public ServerProcess Server { get; } = new();

	public string Token { get; private set; } = "";

	public async Task InitializeAsync()
	{
		await Server.RunAsync("initdb");
		using (var connection = new SqliteConnection($"Data Source={Path.Combine(Server.Folder, "Data", "ManicTimeServer.db")};Pooling=False"))
		{
			connection.Open();
			using var command = connection.CreateCommand();
			command.CommandText = "INSERT INTO Documents (DocumentType, Id, Owner, UpdatedUtcTime, Content) VALUES " +
			                      "('LeaveType', '1', '0', '2026-01-01 00:00:00', '{\"id\":1,\"name\":\"Vacation\",\"color\":\"#2e7d32\"}'), " +
			                      "('LeaveType', '2', '0', '2026-01-01 00:00:00', '{\"id\":2,\"name\":\"Sick leave\",\"color\":\"#c62828\"}')";
			command.ExecuteNonQuery();
		}

		await Server.RunAsync("addadmin", "-u", "leave@example.com", "-p", "Leave-Pass-123");
		await Server.StartAsync();
		Token = await Server.GetTokenAsync("leave@example.com", "Leave-Pass-123");
		using var workFreeDays = await Server.SendAsync(HttpMethod.Post, "ui-api/workFreeDays/saveWorkFreeDays", Token, new { days = new[] { new { date = "2026-01-06T00:00:00", name = "Epiphany" } } });
	}

	public async Task DisposeAsync()
	{
		await Server.DisposeAsync();
	}
}

/// <summary>Leave of absence and the calendar.</summary>
public class LeaveTests : IClassFixture<LeaveFixture>
{
	private readonly ServerProcess _server;
	private readonly string _token;

	public LeaveTests(LeaveFixture fixture)
	{
		_server = fixture.Server;
		_token = fixture.Token;
	}

	[Fact]
	public async Task A_leave_counts_its_working_days_and_an_overlapping_leave_is_refused()
	{
		var types = JObject.Parse(await (await _server.SendAsync(HttpMethod.Get, "ui-api/leaveType/all", _token)).Content.ReadAsStringAsync());
		using var saved = await _server.SendAsync(HttpMethod.Post, "ui-api/leave/edit?from=1-5-2026&to=1-9-2026&typeId=1", _token);
		using var overlapping = await _server.SendAsync(HttpMethod.Post, "ui-api/leave/edit?from=1-7-2026&to=1-12-2026&typeId=2", _token);
		var leaves = JArray.Parse(await (await _server.SendAsync(HttpMethod.Get, "ui-api/leave/currentUserAll?year=2026", _token)).Content.ReadAsStringAsync());

		Assert.Equal(new[] { "Vacation", "Sick leave" }, types["leaveTypes"]!.Select(a => (string)a["name"]!));
		Assert.Equal("true", await saved.Content.ReadAsStringAsync());
		Assert.Equal("false", await overlapping.Content.ReadAsStringAsync());
		var leave = Assert.Single(leaves);
		Assert.Equal(4, (int?)leave["noOfWorkingDays"]);
	}

	[Fact]
	public async Task The_calendar_shows_a_leave_saved_there_and_takes_it_off_when_deleted()
	{
		using var saved = await _server.SendAsync(HttpMethod.Post, "ui-api/calendar/edit?from=2026-03-02&to=2026-03-04&typeId=2&userId=1", _token);
		var calendar = JObject.Parse(await (await _server.SendAsync(HttpMethod.Get, "ui-api/calendar?from=2026-03-01&to=2026-03-07", _token)).Content.ReadAsStringAsync());
		var leave = calendar["leaves"]!.Single(a => (DateTime)a["from"]! == new DateTime(2026, 3, 2));
		using var deleted = await _server.SendAsync(HttpMethod.Post, $"ui-api/calendar/delete?id={leave["id"]}", _token);
		var after = JObject.Parse(await (await _server.SendAsync(HttpMethod.Get, "ui-api/calendar?from=2026-03-01&to=2026-03-07", _token)).Content.ReadAsStringAsync());

		Assert.Equal("true", await saved.Content.ReadAsStringAsync());
		Assert.Equal("Sick leave", (string?)leave.SelectToken("type.name"));
		Assert.Equal(7, calendar["dates"]!.Count());
		Assert.Equal(HttpStatusCode.OK, deleted.StatusCode);
		Assert.DoesNotContain(after["leaves"]!, a => (DateTime)a["from"]! == new DateTime(2026, 3, 2));
	}
}

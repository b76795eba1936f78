/*
 * Runs leave and calendar tests against a server of their own, started by LeaveFixture. That
 * fixture creates one administrator and gets a token that all tests in the class reuse. One test
 * saves leaves, counts their working days, reads the chart and legend, opens a leave and deletes
 * it. Another fires identical overlapping saves at once to show that only one is kept. The
 * calendar test adds users, gives a leave to one of them, pins, unpins and reorders people, then
 * deletes the leave. The tests share one server, so they use different years or months to keep
 * their leaves apart.
 */
using System.Net;
using Newtonsoft.Json.Linq;

namespace ManicTimeServer.Tests;

/// <summary>A new server: its first administrator made with <c>addadmin</c>, no work-free days saved.</summary>
public sealed class LeaveFixture : IAsyncLifetime
{
	public ServerProcess Server { get; } = new();

	/// <summary>
	/// Empty until InitializeAsync signs in; the test class copies it in its constructor, which
	/// xUnit runs after the fixture is initialised.
	/// </summary>
	public string Token { get; private set; } = "";

	public async Task InitializeAsync()
	{
		// addadmin runs as a command before StartAsync, so the account exists when the server
		// comes up and can sign in right away.
		await Server.RunAsync("addadmin", "-u", "leave@example.com", "-p", "Leave-Pass-123");
		await Server.StartAsync();
		Token = await Server.GetTokenAsync("leave@example.com", "Leave-Pass-123");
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
	public async Task Own_leave_is_saved_with_a_listed_type_counted_charted_opened_and_deleted_and_an_overlapping_leave_is_refused()
	{
		// Type ids are looked up by name in the leaveTypes list rather than hard-coded, and Single
		// fails if either name is missing or repeated.
		var types = JObject.Parse(await (await _server.SendAsync(HttpMethod.Get, "ui-api/leaveType/all", _token)).Content.ReadAsStringAsync())["leaveTypes"]!;
		var vacation = (int)types.Single(a => (string?)a["name"] == "Vacation")["id"]!;
		var sickLeave = (int)types.Single(a => (string?)a["name"] == "Sick leave")["id"]!;
		// Dates here are month-day-year: this span covers five consecutive weekdays and the next
		// one covers two, which gives the expected counts of 5 and 2 working days.
		using var first = await _server.SendAsync(HttpMethod.Post, $"ui-api/leave/edit?from=1-5-2026&to=1-9-2026&typeId={vacation}", _token);
		using var second = await _server.SendAsync(HttpMethod.Post, $"ui-api/leave/edit?from=2-2-2026&to=2-3-2026&typeId={sickLeave}", _token);
		// This span starts inside the first leave, so the edit answers "false" and nothing is
		// saved; the lists below therefore hold only two leaves.
		using var overlapping = await _server.SendAsync(HttpMethod.Post, $"ui-api/leave/edit?from=1-7-2026&to=1-12-2026&typeId={sickLeave}", _token);
		var leaves = JArray.Parse(await (await _server.SendAsync(HttpMethod.Get, "ui-api/leave/currentUserAll?year=2026", _token)).Content.ReadAsStringAsync());
		var chart = JObject.Parse(await (await _server.SendAsync(HttpMethod.Get, "ui-api/leave/userChartData?year=2026", _token)).Content.ReadAsStringAsync());
		var legend = JObject.Parse(await (await _server.SendAsync(HttpMethod.Get, "ui-api/leave/leaveLegendForUsers?year=2026", _token)).Content.ReadAsStringAsync());
		// The sick leave is found by its type id, because its place in the list is not taken for
		// granted here.
		var sick = leaves.Single(a => (int?)a.SelectToken("leaveType.id") == sickLeave);
		var opened = JObject.Parse(await (await _server.SendAsync(HttpMethod.Get, $"ui-api/leave?id={sick["id"]}", _token)).Content.ReadAsStringAsync());
		using var deleted = await _server.SendAsync(HttpMethod.Post, $"ui-api/leave/delete?id={sick["id"]}", _token);
		var after = JArray.Parse(await (await _server.SendAsync(HttpMethod.Get, "ui-api/leave/currentUserAll?year=2026", _token)).Content.ReadAsStringAsync());

		// The edit endpoint answers with a bare JSON boolean, so each body is compared as the
		// literal text "true" or "false".
		Assert.Equal(new[] { "true", "true", "false" }, new[] { await first.Content.ReadAsStringAsync(), await second.Content.ReadAsStringAsync(), await overlapping.Content.ReadAsStringAsync() });
		Assert.Equal(new[] { 5, 2 }, leaves.Select(a => (int)a["noOfWorkingDays"]!));
		Assert.Equal(new[] { 5, 2 }, chart["headerItems"]!.Select(a => (int)a["totalWorkdays"]!));
		Assert.Equal(new[] { "Vacation", "Sick leave" }, legend["types"]!.Select(a => (string)a.SelectToken("type.name")!));
		// Opening by id returns the stored start, which confirms that "2-2-2026" was read as month
		// 2, day 2.
		Assert.Equal("2026-02-02T00:00:00", opened.Value<DateTime>("from").ToString("s"));
		Assert.Equal(HttpStatusCode.OK, deleted.StatusCode);
		// After the delete only the vacation leave remains.
		Assert.Equal(vacation, (int?)Assert.Single(after).SelectToken("leaveType.id"));
	}

	[Fact]
	public async Task Overlapping_leaves_saved_at_the_same_time_are_kept_once()
	{
		// Eight identical requests run at once; exactly one may answer "true" and the year's list
		// must then hold a single leave, so a race that saved two would fail both assertions.
		var saved = await Task.WhenAll(Enumerable.Range(0, 8).Select(async _ =>
		{
			// typeId 1 is used directly, without a lookup by name.
			using var response = await _server.SendAsync(HttpMethod.Post, "ui-api/leave/edit?from=3-1-2027&to=3-5-2027&typeId=1", _token);
			return await response.Content.ReadAsStringAsync();
		}));
		var leaves = JArray.Parse(await (await _server.SendAsync(HttpMethod.Get, "ui-api/leave/currentUserAll?year=2027", _token)).Content.ReadAsStringAsync());

		Assert.Equal(1, saved.Count(a => a == "true"));
		Assert.Single(leaves);
	}

	[Fact]
	public async Task The_calendar_lists_a_colleagues_leave_and_the_pinned_people_in_their_order()
	{
		// a second and a third user (archived: without a licence one user is active); the administrator is made a content editor
		var bob = await CreateUserAsync("bob@example.com", "Bob");
		// CreateUserAsync returns the new user's id from the created user's JSON.
		var carol = await CreateUserAsync("carol@example.com", "Carol");
		// The ':' is sent as-is and %3B is an encoded ';'. The administrator is named by its
		// e-mail in selectedUsers, URL-encoded.
		using (await _server.SendAsync(HttpMethod.Post, "ui-api/roles/edit?roleId=Server:%3B7&selectedUsers=leave%40example.com", _token))
		{
		}

		using var saved = await _server.SendAsync(HttpMethod.Post, $"ui-api/calendar/edit?from=2026-03-02&to=2026-03-04&typeId=2&userId={bob}", _token);
		// addOrRemovePinnedItem toggles: carol and bob are pinned in that order, and id 1 is
		// pinned and then unpinned by its second call, so it ends unpinned and after the pinned
		// users.
		foreach (var user in new[] { carol, bob, 1, 1 })
		{
			using (await _server.SendAsync(HttpMethod.Post, $"ui-api/calendar/addOrRemovePinnedItem?itemId={user}", _token))
			{
			}
		}

		var pinned = JObject.Parse(await (await _server.SendAsync(HttpMethod.Get, "ui-api/calendar?from=2026-03-01&to=2026-03-07", _token)).Content.ReadAsStringAsync());
		// Reordering takes the pinned ids as a comma-separated list, and the next read must show
		// bob before carol while id 1 stays last.
		using (await _server.SendAsync(HttpMethod.Post, $"ui-api/calendar/reorderPinnedItems?itemIds={bob},{carol}", _token))
		{
		}

		var reordered = JObject.Parse(await (await _server.SendAsync(HttpMethod.Get, "ui-api/calendar?from=2026-03-01&to=2026-03-07", _token)).Content.ReadAsStringAsync());
		// The calendar edit gave bob the only leave in this week, so Single fails if any other
		// leave falls in the range.
		var leave = Assert.Single(reordered["leaves"]!);
		using var deleted = await _server.SendAsync(HttpMethod.Post, $"ui-api/calendar/delete?id={leave["id"]}", _token);
		var after = JObject.Parse(await (await _server.SendAsync(HttpMethod.Get, "ui-api/calendar?from=2026-03-01&to=2026-03-07", _token)).Content.ReadAsStringAsync());

		Assert.Equal("true", await saved.Content.ReadAsStringAsync());
		Assert.Equal(new[] { carol, bob, 1 }, pinned["users"]!.Select(a => (int)a["userId"]!));
		Assert.Equal(new[] { true, true, false }, pinned["users"]!.Select(a => (bool)a["isPinned"]!));
		Assert.Equal(new[] { bob, carol, 1 }, reordered["users"]!.Select(a => (int)a["userId"]!));
		Assert.Equal(bob, (int)leave["userId"]!);
		Assert.Equal("Sick leave", (string?)leave.SelectToken("type.name"));
		// The range is inclusive at both ends, so the 1st through the 7th gives 7 dates.
		Assert.Equal(7, reordered["dates"]!.Count());
		Assert.Equal(HttpStatusCode.OK, deleted.StatusCode);
		Assert.Empty(after["leaves"]!);
	}

	private async Task<int> CreateUserAsync(string username, string name)
	{
		return (int)(await _server.CreateUserAsync(_token, username, name))["userId"]!;
	}
}

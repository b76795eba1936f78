using System.Net;
using Newtonsoft.Json.Linq;

namespace ManicTimeServer.Tests;

/// <summary>Work-time reports, from the computer usage a client publishes: overtime against the expected hours.</summary>
public class WorkTimeReportTests
{
	[Fact]
	public async Task Overtime_counts_active_time_against_eight_hours_a_weekday_leaving_out_away_time()
	{
		await using var server = new ServerProcess();
		await server.RunAsync("addadmin", "-u", "worker@example.com", "-p", "Worker-Pass-1");
		await server.StartAsync();
		var token = await server.GetTokenAsync("worker@example.com", "Worker-Pass-1");
		using (await server.SendApiAsync(HttpMethod.Post, "api/timelines", token, new { timelineKey = "usage", name = "Computer usage", schema = new { name = "ManicTime/ComputerUsage" } }))
		{
		}

		using var changes = await server.SendApiAsync(HttpMethod.Post, "api/timelines/usage/changes", token, new
		{
			expectedLastChangeId = (string?)null,
			schema = new { name = "ManicTime/ComputerUsage" },
			changes = new object[]
			{
				new { changeType = "Create", entityType = "Group", entityId = "on", values = new { Name = "Active" } },
				new { changeType = "Create", entityType = "Group", entityId = "off", values = new { Name = "Away" } },
				new { changeType = "Create", entityType = "Activity", entityId = "a1", values = (object)new { StartTime = "2026-11-02T08:00:00", EndTime = "2026-11-02T12:00:00", GroupId = "on" } },
				new { changeType = "Create", entityType = "Activity", entityId = "a2", values = (object)new { StartTime = "2026-11-02T12:00:00", EndTime = "2026-11-02T12:30:00", GroupId = "off", IsActive = "false" } },
				new { changeType = "Create", entityType = "Activity", entityId = "a3", values = (object)new { StartTime = "2026-11-02T12:30:00", EndTime = "2026-11-02T17:00:00", GroupId = "on" } },
				new { changeType = "Create", entityType = "Activity", entityId = "a4", values = (object)new { StartTime = "2026-11-07T10:00:00", EndTime = "2026-11-07T11:00:00", GroupId = "on" } }
			}
		});
		changes.EnsureSuccessStatusCode();

		using var week = await server.SendAsync(HttpMethod.Get, "ui-api/analytics/overtime?from=2026-11-02&to=2026-11-08&groupBy=1", token);
		using var monday = await server.SendAsync(HttpMethod.Get, "ui-api/analytics/overtime?from=2026-11-02&to=2026-11-08&groupBy=1&daysOfWeek=1", token);
		using var anonymous = await server.SendAsync(HttpMethod.Get, "ui-api/analytics/overtime?from=2026-11-02&to=2026-11-08&groupBy=1", null);

		var total = Assert.Single(JArray.Parse(await week.Content.ReadAsStringAsync()));
		Assert.Equal(8.5 * 3600 + 3600, (double)total["workTime"]!);
		Assert.Equal(5 * 8 * 3600, (double)total["expectedWorkTime"]!);
		var mondayOnly = Assert.Single(JArray.Parse(await monday.Content.ReadAsStringAsync()));
		Assert.Equal(1800, (double)mondayOnly["overtime"]!);
		Assert.Equal(HttpStatusCode.Unauthorized, anonymous.StatusCode);
	}
}

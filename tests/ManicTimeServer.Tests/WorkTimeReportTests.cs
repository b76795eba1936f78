/*
 * A shared fixture registers one user as the first administrator, starts a server process, logs in
 * and publishes a computer-usage timeline with a fixed batch of activities. Each test then queries
 * an analytics or personal endpoint with that user's token and checks durations in seconds that
 * follow from those activities. Because the server and its data are shared across the tests in the
 * class, the leave and tag writes land on dates or fields that no other test in this class asserts
 * on. The test that changes work-time settings starts its own server so the shared one keeps the
 * defaults.
 */
using System.Net;
using Newtonsoft.Json.Linq;

namespace ManicTimeServer.Tests;

/// <summary>
/// A server with one user's computer usage: Monday 2026-11-02 active 08:00-12:00, away 12:00-12:30, active 12:30-17:00,
/// and Saturday 2026-11-07 active 10:00-11:00, Monday 2026-11-09 active 08:00-16:00; the default 8 expected hours and
/// 09:30-15:30 required presence.
/// </summary>
public sealed class WorkTimeFixture : IAsyncLifetime
{
	public ServerProcess Server { get; } = new();

	/// <summary>
	/// Empty until InitializeAsync has run, so it can only be read once the fixture is initialised.
	/// </summary>
	public string Token { get; private set; } = "";

	public async Task InitializeAsync()
	{
		Token = await StartWithUsageAsync(Server);
	}

	/// <summary>Makes the worker the first administrator, starts the server and publishes the worker's computer usage: the worker's token.</summary>
	public static async Task<string> StartWithUsageAsync(ServerProcess server)
	{
		// The admin account must exist before the server starts, because the token request below
		// authenticates as this user.
		await server.RunAsync("addadmin", "-u", "worker@example.com", "-p", "Worker-Pass-1");
		await server.StartAsync();
		var token = await server.GetTokenAsync("worker@example.com", "Worker-Pass-1");
		// The timeline has to exist before changes can be posted to it; this response is only
		// disposed, not checked.
		using (await server.SendApiAsync(HttpMethod.Post, "api/timelines", token, new { timelineKey = "usage", name = "Computer usage", schema = new { name = "ManicTime/ComputerUsage" } }))
		{
		}

		// Groups are created before the activities that refer to them by GroupId, and a null
		// expectedLastChangeId marks this as the first batch. The one activity in the away group
		// that has IsActive false is the 30 minutes of away time the reports must leave out.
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
				new { changeType = "Create", entityType = "Activity", entityId = "a4", values = (object)new { StartTime = "2026-11-07T10:00:00", EndTime = "2026-11-07T11:00:00", GroupId = "on" } },
				new { changeType = "Create", entityType = "Activity", entityId = "a5", values = (object)new { StartTime = "2026-11-09T08:00:00", EndTime = "2026-11-09T16:00:00", GroupId = "on" } }
			}
		});
		// Throws if the batch is rejected, so no test runs against a server without usage.
		changes.EnsureSuccessStatusCode();
		return token;
	}

	public async Task DisposeAsync()
	{
		await Server.DisposeAsync();
	}
}

/// <summary>Work-time reports from the computer usage a client publishes.</summary>
public class WorkTimeReportTests : IClassFixture<WorkTimeFixture>
{
	private readonly ServerProcess _server;
	private readonly string _token;

	public WorkTimeReportTests(WorkTimeFixture fixture)
	{
		_server = fixture.Server;
		_token = fixture.Token;
	}

	[Fact]
	public async Task Overtime_counts_active_time_against_eight_hours_a_weekday_leaving_out_away_time()
	{
		// Worked: Monday 4 h plus 4.5 h is 8.5 h, and Saturday adds 1 h. Only the five weekdays
		// are expected at 8 h each, so the expected total is 40 h. Filtering to daysOfWeek 1 keeps
		// Monday alone, which gives 8.5 h minus 8 h, or 1800 s of overtime.
		var week = Assert.Single(await GetAsync("ui-api/analytics/overtime?from=2026-11-02&to=2026-11-08&groupBy=2"));
		var monday = Assert.Single(await GetAsync("ui-api/analytics/overtime?from=2026-11-02&to=2026-11-08&groupBy=2&daysOfWeek=1"));
		// A null token sends the request without credentials, which must be refused with 401.
		using var anonymous = await _server.SendAsync(HttpMethod.Get, "ui-api/analytics/overtime?from=2026-11-02&to=2026-11-08&groupBy=2", null);

		Assert.Equal(8.5 * 3600 + 3600, (double)week["workTime"]!);
		Assert.Equal(5 * 8 * 3600, (double)week["expectedWorkTime"]!);
		Assert.Equal(1800, (double)monday["overtime"]!);
		Assert.Equal(HttpStatusCode.Unauthorized, anonymous.StatusCode);
	}

	[Fact]
	public async Task Total_hours_sum_the_active_days_and_keep_to_the_hours_of_day_asked_for()
	{
		var week = Assert.Single(await GetAsync("ui-api/analytics/totalHours?from=2026-11-02&to=2026-11-08&groupBy=2"));
		// hoursOfDay 9,12 keeps 09:00 to 12:00: that is 3 h on Monday and all of Saturday's 10:00
		// to 11:00, so 4 h in total. There are two work days because Monday and Saturday are the
		// only days with activity.
		var mornings = Assert.Single(await GetAsync("ui-api/analytics/totalHours?from=2026-11-02&to=2026-11-08&groupBy=2&hoursOfDay=9,12"));

		Assert.Equal(8.5 * 3600 + 3600, (double)week["totalWorkTime"]!);
		Assert.Equal(2, (int)week["totalWorkDays"]!);
		Assert.Equal(3 * 3600 + 3600, (double)mornings["totalWorkTime"]!);
	}

	[Fact]
	public async Task Start_and_end_times_are_measured_against_the_required_presence()
	{
		var item = Assert.Single(await GetAsync("ui-api/analytics/startEnd?from=2026-11-02&to=2026-11-02&groupBy=2"));

		// A start at 08:00 is before the 09:30 required start and an end at 17:00 is after 15:30,
		// so neither lateness nor early leave is counted.
		Assert.Equal(8 * 3600, (double)item["averageStartTime"]!);
		Assert.Equal(17 * 3600, (double)item["averageEndTime"]!);
		Assert.Equal(0, (int)item["daysLateForWork"]!);
		Assert.Equal(0, (int)item["daysEarlyLeave"]!);
		Assert.Equal(9.5 * 3600, (double)item["expectedStartTime"]!);
	}

	[Fact]
	public async Task Reports_grouped_by_1_2_and_3_give_team_person_and_device_rows_and_a_devices_start_end_details_are_its_users()
	{
		// The new team's id is read from the response body and compared as text with the groupId
		// of the team row.
		var teamId = JToken.Parse(await (await _server.SendAsync(HttpMethod.Post, "ui-api/teams/saveTeam?name=Workers&userIds=1", _token)).Content.ReadAsStringAsync()).ToString();

		foreach (var report in new[] { "totalHours", "startEnd", "overtime", "attendance" })
		{
			// Each groupBy value 1, 2 and 3 is requested at the same time. Task.WhenAll keeps the
			// results in input order, so they line up with the expected team, user and device ids.
			var rows = new[] { 1, 2, 3 }.Select(async a => (string?)Assert.Single(await GetAsync($"ui-api/analytics/{report}?from=2026-11-02&to=2026-11-06&groupBy={a}"))["groupId"]);
			Assert.Equal(new[] { teamId, "1", "1;env-1" }, await Task.WhenAll(rows));
		}

		// The query parameter is the URL-encoded form of the device group id "1;env-1".
		var details = await GetAsync("ui-api/analytics/startEnd/details?from=2026-11-02&to=2026-11-02&groupBy=3&userIds=1%3Benv-1");
		Assert.Equal(9.5 * 3600, (double)Assert.Single(details)["expectedStartTime"]!);
	}

	[Fact]
	public async Task Today_for_a_past_day_gives_its_worked_and_away_time()
	{
		using var response = await _server.SendAsync(HttpMethod.Get, "ui-api/analytics/todayAll?dayDate=2026-11-02", _token);
		var today = JToken.Parse(await response.Content.ReadAsStringAsync());

		Assert.Equal(HttpStatusCode.OK, response.StatusCode);
		Assert.Equal(8 * 3600, (double)today.SelectToken("$..startTime")!);
		Assert.Equal(1800, (double)today.SelectToken("$..awayDuringWork")!);
		// The day runs from 08:00 to 17:00 and loses 30 minutes away, which leaves 8.5 h worked.
		Assert.Equal(8.5 * 3600, (double)today.SelectToken("$..duration")!);
		using var workless = await _server.SendAsync(HttpMethod.Get, "ui-api/analytics/todayAll?dayDate=2026-11-03", _token);
		// Nothing was recorded on 3 November, so there is no away percentage, and the missing or
		// null token casts to null.
		Assert.Null((double?)JToken.Parse(await workless.Content.ReadAsStringAsync()).SelectToken("$..percentAway"));
	}

	[Fact]
	public async Task Attendance_counts_active_and_absent_work_days()
	{
		using var response = await _server.SendAsync(HttpMethod.Get, "ui-api/analytics/attendance?from=2026-11-02&to=2026-11-06&groupBy=2", _token);
		var attendance = JToken.Parse(await response.Content.ReadAsStringAsync());

		Assert.Equal(HttpStatusCode.OK, response.StatusCode);
		var text = attendance.ToString(Newtonsoft.Json.Formatting.None);
		// Of the five weekdays from 2 to 6 November, only Monday has activity, so one out of five
		// is 20 %.
		Assert.Equal(20.0, (double)attendance.SelectToken("$..percentWorkdaysWorked")!);
		Assert.Contains("worker@example.com", text);
	}

	[Fact]
	public async Task A_leave_day_is_neither_expected_work_time_nor_an_absent_day()
	{
		// The leave dates are written month-day-year, so this is 10 November. The endpoint replies
		// with the literal body true.
		using (var saved = await _server.SendAsync(HttpMethod.Post, "ui-api/leave/edit?from=11-10-2026&to=11-10-2026&typeId=1", _token))
		{
			Assert.Equal("true", await saved.Content.ReadAsStringAsync());
		}

		var overtime = Assert.Single(await GetAsync("ui-api/analytics/overtime?from=2026-11-09&to=2026-11-15&groupBy=2"));
		var attendance = Assert.Single(await GetAsync("ui-api/analytics/attendance?from=2026-11-09&to=2026-11-13&groupBy=2"));

		// Worked: the week of 9 November has five weekdays, less one leave day, which gives 4 × 8
		// h expected. Of 9 to 13 November, the 9th was worked and the 10th is leave, so the 11th,
		// 12th and 13th are the three absent days.
		Assert.Equal(4 * 8 * 3600, (double)overtime["expectedWorkTime"]!);
		Assert.Equal(1, (int)attendance["leaveWorkdaysCount"]!);
		Assert.Equal(3, (int)attendance["absentWorkdayCount"]!);
	}

	[Fact]
	public async Task The_personal_dashboard_gives_the_days_and_the_weeks_work_against_the_expected_hours_and_the_untagged_time()
	{
		// Tags one hour, 09:00 to 10:00 given as UTC milliseconds, inside Monday's active time.
		using (var tagged = await _server.SendAsync(HttpMethod.Post, "ui-api/personal/dayView/saveTag", _token, new
		{
			tagCombination = "Project A",
			timeIntervals = new[] { new { fromMilliSeconds = new DateTimeOffset(2026, 11, 2, 9, 0, 0, TimeSpan.Zero).ToUnixTimeMilliseconds(), toMilliSeconds = new DateTimeOffset(2026, 11, 2, 10, 0, 0, TimeSpan.Zero).ToUnixTimeMilliseconds() } },
			date = "2026-11-02"
		}))
		{
			tagged.EnsureSuccessStatusCode();
		}

		using var response = await _server.SendAsync(HttpMethod.Get, "ui-api/personal/dashboard?dayDate=2026-11-02", _token);
		var dashboard = JObject.Parse(await response.Content.ReadAsStringAsync());

		Assert.Equal(HttpStatusCode.OK, response.StatusCode);
		// The progress figures are for the day (8.5 h worked against 8 h expected). The header
		// figures are for the week (9.5 h against 5 × 8 h).
		Assert.Equal(8.5 * 3600, (double)dashboard.SelectToken("progress.workTime")!);
		Assert.Equal(8 * 3600, (double)dashboard.SelectToken("progress.expectedWorkTime")!);
		Assert.Equal(8.5 * 3600 + 3600, (double)dashboard.SelectToken("header.workTime")!);
		Assert.Equal(5 * 8 * 3600, (double)dashboard.SelectToken("header.expectedWorkTime")!);
		var monday = dashboard["untaggedTime"]!["days"]!.Single(a => (string?)a["date"] == "2026-11-02");
		// 8.5 h worked minus the one tagged hour leaves 7.5 h untagged.
		Assert.Equal(7.5 * 3600, (double)monday["untaggedTime"]!);
	}

	[Fact]
	public async Task A_user_with_expected_hours_of_their_own_is_measured_against_them_when_the_servers_are_off()
	{
		// Runs its own server so that saving settings cannot change the defaults the shared
		// fixture's tests rely on.
		await using var server = new ServerProcess();
		var token = await WorkTimeFixture.StartWithUsageAsync(server);
		// A per-user setting for owner 1 with 6 expected hours, escaped so the JSON can travel in
		// the query string.
		var own = Uri.EscapeDataString("[{\"ownerId\":1,\"expectedUserWorkHoursType\":1,\"expectedUserWorkHours\":6}]");
		// The server-wide expected hours are switched off with expectedUserWorkHoursEnabled=false,
		// so only the user's own 6 h applies. The other values restate the default 09:30 to 15:30
		// presence window.
		using (var saved = await server.SendAsync(HttpMethod.Post, "ui-api/generalSettings/postWorktime?shiftDayStart=0&requiredPresenceEnabled=true&requiredPresenceFrom=09:30&requiredPresenceTo=15:30" +
		                                                        $"&expectedUserWorkHours=8&expectedUserWorkHoursEnabled=false&activeTimeSource=0&activeTagsType=0&customWorktimeSettingsJson={own}", token))
		{
			saved.EnsureSuccessStatusCode();
		}

		using var details = await server.SendAsync(HttpMethod.Get, "ui-api/analytics/startEnd/details?from=2026-11-02&to=2026-11-02&groupBy=2&userIds=1", token);
		using var dashboard = await server.SendAsync(HttpMethod.Get, "ui-api/personal/dashboard?dayDate=2026-11-02", token);

		var monday = Assert.Single(JObject.Parse(await details.Content.ReadAsStringAsync())["items"]!);
		Assert.Equal(6 * 3600, (int)monday["expectedDuration"]!);
		// The difference is checked against the reported duration rather than a fixed number, so
		// only the 6 h baseline is under test.
		Assert.Equal((int)monday["duration"]! - 6 * 3600, (int?)monday["durationDiff"]);
		// Five weekdays at the user's own 6 h give a weekly expectation of 30 h.
		Assert.Equal(5 * 6 * 3600, (double?)JObject.Parse(await dashboard.Content.ReadAsStringAsync()).SelectToken("header.expectedWorkTime"));
	}

	private async Task<JArray> GetAsync(string path)
	{
		using var response = await _server.SendAsync(HttpMethod.Get, path, _token);
		// Fails the test on any non-success status before the body is parsed.
		response.EnsureSuccessStatusCode();
		var body = JToken.Parse(await response.Content.ReadAsStringAsync());
		// Some reports return a bare array and others wrap their rows in an items property; both
		// are returned as the row array.
		return body as JArray ?? (JArray)body["items"]!;
	}
}

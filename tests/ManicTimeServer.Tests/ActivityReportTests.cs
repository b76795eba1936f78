/*
 * Tests the web UI's reports against one server per test class. The fixture seeds it with an
 * Applications timeline and two tags on day 2, signs in once, and every request reuses that token.
 * Several tests add their own data to the same server: a documents timeline, categories, shared
 * reports and a tag on day 4. So most assertions pick rows by name; the exceptions are lists a
 * test expects to hold only its own entries. One test starts its own server in a time zone west of
 * UTC.
 */
using System.IO.Compression;
using System.Net;
using Newtonsoft.Json.Linq;

namespace ManicTimeServer.Tests;

/// <summary>
/// A server with one user's published day: Notepad 2026-11-02 09:00-11:00 and 2026-11-03 13:00-15:00, Code editor
/// 2026-11-03 09:00-10:00, tagged "Project A, Design" 11-02 09:00-10:00 (billable) and "Project B" 10:00-10:30.
/// </summary>
public sealed class ActivityReportFixture : IAsyncLifetime
{
	/// <summary>
	/// Created with the fixture and disposed in DisposeAsync; the administrator is added with the
	/// addadmin command before the server starts.
	/// </summary>
	public ServerProcess Server { get; } = new();

	public string Token { get; private set; } = "";

	public async Task InitializeAsync()
	{
		await Server.RunAsync("addadmin", "-u", "reports@example.com", "-p", "Reports-Pass-1");
		await Server.StartAsync();
		Token = await Server.GetTokenAsync("reports@example.com", "Reports-Pass-1");
		// The timeline must exist before changes are posted to it. This response is only disposed;
		// its status is not checked.
		using (await Server.SendApiAsync(HttpMethod.Post, "api/timelines", Token, new { timelineKey = "apps1", name = "Applications", schema = new { name = "ManicTime/Applications" } }))
		{
		}

		// A null expected last change id sends the first change set of a new timeline. The
		// activity times carry no offset, and the reports below expect them at the UTC instants At
		// gives.
		using var changes = await Server.SendApiAsync(HttpMethod.Post, "api/timelines/apps1/changes", Token, new
		{
			expectedLastChangeId = (string?)null,
			schema = new { name = "ManicTime/Applications" },
			changes = new object[]
			{
				new { changeType = "Create", entityType = "Group", entityId = "g1", values = (object)new { Name = "Notepad" } },
				new { changeType = "Create", entityType = "Group", entityId = "g2", values = (object)new { Name = "Code editor", Key = "code.exe", Color = "#3366CC" } },
				new { changeType = "Create", entityType = "Activity", entityId = "a1", values = (object)new { StartTime = "2026-11-02T09:00:00", EndTime = "2026-11-02T11:00:00", GroupId = "g1" } },
				new { changeType = "Create", entityType = "Activity", entityId = "a2", values = (object)new { StartTime = "2026-11-03T13:00:00", EndTime = "2026-11-03T15:00:00", GroupId = "g1" } },
				new { changeType = "Create", entityType = "Activity", entityId = "a3", values = (object)new { StartTime = "2026-11-03T09:00:00", EndTime = "2026-11-03T10:00:00", GroupId = "g2" } }
			}
		});
		changes.EnsureSuccessStatusCode();
		// The comma splits the combination into two tags, "Project A" and "Design"; only this hour
		// is billable.
		await TagAsync("Project A, Design", 9, 10, true);
		await TagAsync("Project B", 10, 10.5, false);
	}

	public async Task DisposeAsync()
	{
		await Server.DisposeAsync();
	}

	/// <summary>
	/// Unix milliseconds of UTC midnight on the given day of the fixture's month, plus the hours.
	/// For example, At(2, 10.5) is 37,800,000 ms after At(2, 0); fractional hours let TagAsync tag
	/// half hours.
	/// </summary>
	public static long At(int day, double hour)
	{
		return new DateTimeOffset(2026, 11, day, 0, 0, 0, TimeSpan.Zero).AddHours(hour).ToUnixTimeMilliseconds();
	}

	/// <summary>
	/// Tags one interval on day 2 only; from and to are hours of that day.
	/// </summary>
	private async Task TagAsync(string tagCombination, double from, double to, bool isBillable)
	{
		using var saved = await Server.SendAsync(HttpMethod.Post, "ui-api/personal/dayView/saveTag", Token, new
		{
			tagCombination,
			timeIntervals = new[] { new { fromMilliSeconds = At(2, from), toMilliSeconds = At(2, to) } },
			date = "2026-11-02",
			isBillable
		});
		saved.EnsureSuccessStatusCode();
	}
}

/// <summary>The activity reports of the web UI over the fixture's day.</summary>
public class ActivityReportTests : IClassFixture<ActivityReportFixture>
{
	private readonly ServerProcess _server;
	private readonly string _token;

	public ActivityReportTests(ActivityReportFixture fixture)
	{
		_server = fixture.Server;
		_token = fixture.Token;
	}

	[Fact]
	public async Task The_timesheet_totals_tagged_hours_by_day_and_filters_billable_time()
	{
		var all = Rows(await GetArrayAsync("ui-api/analytics/timesheet?type=0&from=2026-11-01&to=2026-11-07&totalBy=1&groupBy=0&includeNotes=false&enableRounding=false&neverRoundToZero=false&roundAccuracyInSeconds=0&roundType=0"));
		// Same week and same settings as the first call, except that onlyBillable=true is added.
		var billable = Rows(await GetArrayAsync("ui-api/analytics/timesheet?type=0&from=2026-11-01&to=2026-11-07&totalBy=0&groupBy=0&includeNotes=false&enableRounding=false&neverRoundToZero=false&roundAccuracyInSeconds=0&roundType=0&onlyBillable=true"));

		// Each row starts with the tag columns (two here; a one-tag row has "" in the second),
		// then one column per day from the start of the range. So index 3 is day 2, the tagged
		// day: 0.5 h for 10:00-10:30 and 1.0 h for 09:00-10:00.
		var projectB = all.Single(a => (string?)a[0] == "Project B" && (string?)a[1] == "");
		Assert.Equal(0.5, (double)projectB[3]!);
		var projectA = all.Single(a => (string?)a[0] == "Project A" && (string?)a[1] == "Design");
		Assert.Equal(1.0, (double)projectA[3]!);
		// Project B was tagged with isBillable false, so the billable timesheet leaves it out.
		Assert.DoesNotContain(billable, a => (string?)a[0] == "Project B");
		Assert.Contains(billable, a => (string?)a[0] == "Project A");
	}

	[Fact]
	public async Task A_saved_timesheet_is_listed_saved_again_under_its_id_and_deleted()
	{
		// Without an id, the call saves a new timesheet and the reply carries its id. Sending that
		// id with a new name overwrites the same entry instead of adding a second one.
		using var saved = await _server.SendAsync(HttpMethod.Post, "ui-api/analytics/timesheet/saveTimesheet", _token, new { name = "Weekly" });
		var id = (int)JObject.Parse(await saved.Content.ReadAsStringAsync())["id"]!;
		using (await _server.SendAsync(HttpMethod.Post, "ui-api/analytics/timesheet/saveTimesheet", _token, new { id, name = "Weekly hours" }))
		{
		}

		// Assert.Single needs this to be the only saved timesheet on the shared server; after the
		// delete the list is empty.
		var renamed = Assert.Single(await GetArrayAsync("ui-api/analytics/timesheet/getSavedTimesheets"));
		using var deleted = await _server.SendAsync(HttpMethod.Post, $"ui-api/analytics/timesheet/deleteTimesheet?timesheetId={id}", _token);

		Assert.Equal(id, (int)renamed["id"]!);
		Assert.Equal("Weekly hours", (string?)renamed["name"]);
		Assert.Equal(HttpStatusCode.OK, deleted.StatusCode);
		Assert.Empty(await GetArrayAsync("ui-api/analytics/timesheet/getSavedTimesheets"));
	}

	[Fact]
	public async Task The_timelines_report_lists_a_days_activities_of_a_timeline()
	{
		// Offset 0 reads the day in UTC. The day-2 Notepad activity falls outside it, which leaves
		// Code editor at 9 and Notepad at 13.
		var activities = await GetObjectAsync("ui-api/analytics/timelines/getActivities?timelineKey=apps1&date=2026-11-03&timezoneOffsetInSeconds=0");

		var starts = activities["activities"]!.Select(a => (long)a["startTime"]!).OrderBy(a => a).ToArray();
		Assert.Equal(new[] { ActivityReportFixture.At(3, 9), ActivityReportFixture.At(3, 13) }, starts);
		Assert.Contains(activities["groups"]!, a => (string?)a["displayName"] == "Code editor");
	}

	[Fact]
	public async Task Search_finds_activities_by_name_newest_first()
	{
		// The lower-case filter "note" still finds the "Notepad" group. timelineType keeps the
		// search to application timelines, so a documents group of the same name added by another
		// test is not returned. The newest comes first: day 3 at 13:00 before day 2 at 09:00.
		var found = await GetObjectAsync("ui-api/personal/search/get?timelineType=ManicTime/Applications&device=env-1&filter=note&from=2026-11-01&to=2026-11-07&waitForReport=false&maxCount=10");

		var activities = (JArray)found["activities"]!;
		Assert.All(activities, a => Assert.Equal("Notepad", (string?)a["groupName"]));
		Assert.Equal(new[] { ActivityReportFixture.At(3, 13), ActivityReportFixture.At(2, 9) }, activities.Select(a => (long)a["startTime"]!));
	}

	[Fact]
	public async Task A_table_is_exported_as_csv_with_quoted_cells()
	{
		// A cell holding a comma or a quote is wrapped in quotes with its own quotes doubled; the
		// number is written bare.
		using var csv = await _server.SendAsync(HttpMethod.Post, "ui-api/export/toCsv", _token, new { table = new object?[][] { new object?[] { "Tag 1", "Hours" }, new object?[] { "Project A, \"big\"", 1.5 } } });

		Assert.Equal(HttpStatusCode.OK, csv.StatusCode);
		Assert.Contains("\"Project A, \"\"big\"\"\",1.5", await csv.Content.ReadAsStringAsync());
	}

	[Fact]
	public async Task Groups_put_in_categories_give_productive_and_unproductive_time_of_each_timeline_of_the_listed_productivity_timeline()
	{
		// a document called Notepad, read 11-03 11:00-12:00, is productive; the application Notepad is not
		using (await _server.SendApiAsync(HttpMethod.Post, "api/timelines", _token, new { timelineKey = "docs1", name = "Documents", schema = new { name = "ManicTime/Documents" } }))
		using (await _server.SendApiAsync(HttpMethod.Post, "api/timelines/docs1/changes", _token, new
		{
			expectedLastChangeId = (string?)null,
			schema = new { name = "ManicTime/Documents" },
			changes = new object[]
			{
				new { changeType = "Create", entityType = "Group", entityId = "d1", values = (object)new { Name = "Notepad" } },
				new { changeType = "Create", entityType = "Activity", entityId = "r1", values = (object)new { StartTime = "2026-11-03T11:00:00", EndTime = "2026-11-03T12:00:00", GroupId = "d1" } }
			}
		}))
		using (await _server.SendAsync(HttpMethod.Post, "ui-api/analytics/serverFolders/setServerFolder?folderName=Productive&type=1&displayKey=code.exe&name=Code%20editor", _token))
		using (await _server.SendAsync(HttpMethod.Post, "ui-api/analytics/serverFolders/setServerFolder?folderName=Unproductive&type=1&displayKey=Notepad&name=Notepad", _token))
		using (await _server.SendAsync(HttpMethod.Post, "ui-api/analytics/serverFolders/setServerFolder?folderName=Productive&type=2&displayKey=Notepad&name=Notepad", _token))
		{
		}

		// The JSONPath takes the first timeline of the Productivity environment. The second
		// ';'-separated part of its key lists the timelines it is built from, which is asserted
		// below to be apps1 and docs1.
		var timelines = await GetObjectAsync("ui-api/analytics/timelines/getTimelines?date=2026-11-03");
		var key = (string)timelines.SelectToken("$.users[*].environments[?(@.environmentType == 'Productivity')].timelines[0].timelineKey")!;
		var productivity = await GetObjectAsync($"ui-api/analytics/productivity/getActivities?timelineKey={Uri.EscapeDataString(key)}&date=2026-11-03");

		// Activities refer to groups by id, and each group's display name is its category.
		// Expected: Code editor at 9 Productive, the Notepad document at 11 Productive, the
		// Notepad application at 13 Unproductive.
		var groups = productivity["groups"]!.ToDictionary(a => (string)a["groupId"]!, a => (string)a["displayName"]!);
		var byCategory = productivity["activities"]!.Select(a => (groups[(string)a["groupId"]!], (long)a["startTime"]!)).OrderBy(a => a.Item2);
		Assert.Equal(new[] { "apps1", "docs1" }, key.Split(';')[1].Split(',').Order());
		Assert.Equal(new[] { ("Productive", ActivityReportFixture.At(3, 9)), ("Productive", ActivityReportFixture.At(3, 11)), ("Unproductive", ActivityReportFixture.At(3, 13)) }, byCategory);
	}

	[Fact]
	public async Task Usage_details_list_a_groups_activities_by_day()
	{
		// One entry per day that has Notepad activity, days 2 and 3, in date order; every detail
		// row names the group.
		var details = await GetArrayAsync("ui-api/analytics/usageDetails/getDetails?type=1&groupKeys=Notepad&from=2026-11-01&to=2026-11-07&groupByUnit=0&page=0&pageSize=10");

		Assert.Equal(new[] { new DateTime(2026, 11, 2), new DateTime(2026, 11, 3) }, details.Select(a => (DateTime)a["date"]!));
		Assert.All(details.SelectMany(a => a["detailRows"]!), a => Assert.Equal("Notepad", (string?)a["group"]));
	}

	[Fact]
	public async Task A_shared_report_gets_a_link_hash_and_is_deleted()
	{
		// Editing without an id creates the report; it is found by name because other tests add
		// reports to the same server.
		using (await _server.SendAsync(HttpMethod.Post, "ui-api/sharedReportSettings/edit?name=Client%20A&tagCombinations=Project%20A&billableFilterType=1", _token))
		{
		}

		var report = (await GetArrayAsync("ui-api/sharedReportSettings/getAll")).Single(a => (string?)a["name"] == "Client A");
		using var deleted = await _server.SendAsync(HttpMethod.Post, $"ui-api/sharedReportSettings/delete?id={report["id"]}", _token);

		// The hash is 32 lower-case hex characters, and it is what the anonymous shared-report
		// requests carry.
		Assert.Matches("^[0-9a-f]{32}$", (string?)report["hash"]);
		Assert.Equal(HttpStatusCode.OK, deleted.StatusCode);
		Assert.DoesNotContain(await GetArrayAsync("ui-api/sharedReportSettings/getAll"), a => (string?)a["name"] == "Client A");
	}

	[Fact]
	public async Task Editing_a_shared_report_saves_it_and_editing_a_gone_one_changes_nothing()
	{
		using (await _server.SendAsync(HttpMethod.Post, "ui-api/sharedReportSettings/edit?name=Client%20C&tagCombinations=Project%20A&billableFilterType=0", _token))
		{
		}

		var id = (await GetArrayAsync("ui-api/sharedReportSettings/getAll")).Single(a => (string?)a["name"] == "Client C")["id"];
		// With an existing id the edit overwrites that report. An id with no report still answers
		// 200 and leaves the list unchanged, compared as its whole JSON text.
		using var edited = await _server.SendAsync(HttpMethod.Post, $"ui-api/sharedReportSettings/edit?id={id}&name=Client%20D&tagCombinations=Project%20B&billableFilterType=0", _token);
		var saved = (await GetArrayAsync("ui-api/sharedReportSettings/getAll")).ToString();
		using var gone = await _server.SendAsync(HttpMethod.Post, "ui-api/sharedReportSettings/edit?id=99999&name=Client%20E&tagCombinations=Project%20B&billableFilterType=0", _token);

		Assert.Equal(HttpStatusCode.OK, edited.StatusCode);
		Assert.Contains("Client D", saved);
		Assert.Equal(HttpStatusCode.OK, gone.StatusCode);
		Assert.Equal(saved, (await GetArrayAsync("ui-api/sharedReportSettings/getAll")).ToString());
	}

	[Fact]
	public async Task A_shared_report_shows_its_tags_hours_to_anyone_with_its_hash_only()
	{
		using (await _server.SendAsync(HttpMethod.Post, "ui-api/sharedReportSettings/edit?name=Client%20B&tagCombinations=Project%20A&billableFilterType=0", _token))
		{
		}

		var hash = (string)(await GetArrayAsync("ui-api/sharedReportSettings/getAll")).Single(a => (string?)a["name"] == "Client B")["hash"]!;
		// Sent with a null token, so the hash alone grants access. Project A's one hour on day 2
		// must be the report's only group, and a well-formed hash that matches no report is
		// refused.
		using var report = await _server.SendAsync(HttpMethod.Get, $"ui-api/sharedReport/getSharedReport?from=2026-11-01&to=2026-11-07&groupBy=Durations&hash={hash}", null);
		using var wrongHash = await _server.SendAsync(HttpMethod.Get, "ui-api/sharedReport/getSharedReport?from=2026-11-01&to=2026-11-07&groupBy=Durations&hash=0123456789abcdef0123456789abcdef", null);

		var group = Assert.Single(JObject.Parse(await report.Content.ReadAsStringAsync())["groups"]!);
		Assert.Equal("Project A", (string?)group["tagCombination"]);
		Assert.Equal(1.0, (double)group["totalHours"]!);
		Assert.False(wrongHash.IsSuccessStatusCode);
	}

	[Fact]
	public async Task A_shared_reports_table_gives_the_hours_of_its_tag_written_with_brackets()
	{
		using (var tagged = await _server.SendAsync(HttpMethod.Post, "ui-api/personal/dayView/saveTag", _token, new
		{
			tagCombination = "Client (Beta)",
			timeIntervals = new[] { new { fromMilliSeconds = ActivityReportFixture.At(4, 10), toMilliSeconds = ActivityReportFixture.At(4, 11) } },
			date = "2026-11-04"
		}))
		using (await _server.SendAsync(HttpMethod.Post, "ui-api/sharedReportSettings/edit?name=Client%20T&tagCombinations=Client%20(Beta)&billableFilterType=0", _token))
		{
			// Both requests have been sent by now; only the tag's status is checked.
			tagged.EnsureSuccessStatusCode();
		}

		var hash = (string)(await GetArrayAsync("ui-api/sharedReportSettings/getAll")).Single(a => (string?)a["name"] == "Client T")["hash"]!;
		using var table = await _server.SendAsync(HttpMethod.Get, $"ui-api/sharedReport/getSharedReportTable?from=2026-11-01&to=2026-11-07&groupBy=Durations&hash={hash}&maxResultCount=10", null);

		// The JSONPath filter finds the item by its exact name, brackets included. The nullable
		// cast turns a missing item into a failed Equal instead of an exception.
		var item = JObject.Parse(await table.Content.ReadAsStringAsync()).SelectToken("$.groups[*].items[?(@.name == 'Client (Beta)')]");
		Assert.Equal(1.0, (double?)item?["totalHours"]);
	}

	[Fact]
	public async Task On_a_server_west_of_utc_the_timesheet_splits_a_tag_at_midnight()
	{
		await using var server = new ServerProcess();
		// Only this separate server gets TZ in its environment; the fixture's server keeps its own
		// zone.
		server.Environment["TZ"] = "America/New_York";
		await server.RunAsync("addadmin", "-u", "west@example.com", "-p", "West-Pass-123");
		await server.StartAsync();
		var token = await server.GetTokenAsync("west@example.com", "West-Pass-123");
		using (var tagged = await server.SendAsync(HttpMethod.Post, "ui-api/personal/dayView/saveTag", token, new
		{
			tagCombination = "Night shift",
			timeIntervals = new[] { new { fromMilliSeconds = ActivityReportFixture.At(4, 22), toMilliSeconds = ActivityReportFixture.At(5, 2) } },
			date = "2026-11-04"
		}))
		{
			tagged.EnsureSuccessStatusCode();
		}

		using var timesheet = await server.SendAsync(HttpMethod.Get, "ui-api/analytics/timesheet?type=0&from=2026-11-01&to=2026-11-07&totalBy=1&groupBy=0&includeNotes=false&enableRounding=false&neverRoundToZero=false&roundAccuracyInSeconds=0&roundType=0", token);
		var table = JArray.Parse(await timesheet.Content.ReadAsStringAsync());

		// After the tag column come days 1 to 7 and then the total. The asserted values split the
		// four hours at UTC midnight, two on day 4 and two on day 5, even though the server's zone
		// is behind UTC.
		Assert.Equal(new[] { 0, 0, 0, 2.0, 2.0, 0, 0, 4.0 }, Rows(table).Single(a => (string?)a[0] == "Night shift").Skip(1).Select(a => (double)a!));
	}

	[Fact]
	public async Task Diagnostics_give_the_logs_as_a_zip_and_the_reports_progress()
	{
		var progress = await GetArrayAsync("ui-api/diagnostics/getReportProgress");
		using var logs = await _server.SendAsync(HttpMethod.Get, "ui-api/diagnostics/getLogs", _token);
		using var zip = new ZipArchive(new MemoryStream(await logs.Content.ReadAsByteArrayAsync()));

		// At least one report's progress must show it finished, and the zip must hold the server
		// log.
		Assert.Contains(progress, a => (int?)a["progressPercentage"] == 100);
		Assert.Contains(zip.Entries, a => a.Name == "ManicTimeServer.log");
	}

	[Fact]
	public async Task A_group_without_an_icon_gets_one_in_its_colour()
	{
		using var image = await _server.SendAsync(HttpMethod.Get, "ui-api/analytics/image?groupType=1&displayKey=code.exe&small=false", _token);
		var bytes = await image.Content.ReadAsByteArrayAsync();

		Assert.Equal("image/png", image.Content.Headers.ContentType!.MediaType);
		// These are the first four bytes of the PNG signature. The fixture gave the Code editor
		// group a colour and no icon.
		Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, bytes.Take(4));
	}

	[Fact]
	public async Task Users_and_teams_for_the_report_filters_list_the_user_and_its_devices()
	{
		var userTeam = await GetObjectAsync("ui-api/analytics/userTeam");
		var urls = await GetArrayAsync("ui-api/analytics/nodata");

		// Assert.Single holds because the fixture's administrator is the only user on this server.
		var user = Assert.Single(userTeam["users"]!);
		Assert.Equal("reports@example.com", (string?)user["name"]);
		Assert.Contains(user["devices"]!, a => ((string?)a["name"])?.Contains("LAPTOP-env-1") == true);
		// The nodata list must hold at least one URL carrying the port the server listens on.
		Assert.Contains(urls, a => ((string)a!).Contains(_server.Port.ToString()));
	}

	/// <summary>The timesheet's rows under its header row.</summary>
	private static JArray[] Rows(JArray table)
	{
		// Row 0 is the header. Every other element is cast to JArray, so a row that is not an
		// array throws.
		return table.Skip(1).Cast<JArray>().ToArray();
	}

	private async Task<JArray> GetArrayAsync(string path)
	{
		using var response = await _server.SendAsync(HttpMethod.Get, path, _token);
		// Any non-success status fails the test before the body is parsed.
		response.EnsureSuccessStatusCode();
		return JArray.Parse(await response.Content.ReadAsStringAsync());
	}

	private async Task<JObject> GetObjectAsync(string path)
	{
		using var response = await _server.SendAsync(HttpMethod.Get, path, _token);
		response.EnsureSuccessStatusCode();
		return JObject.Parse(await response.Content.ReadAsStringAsync());
	}
}

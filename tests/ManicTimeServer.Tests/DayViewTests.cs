/*
 * Publishes one day of application activity through the client API, then drives the personal day
 * view over it: reading untagged intervals, tagging part of them, deleting the tag, and checking
 * what a tag-combination list and a demo visitor may do. Times travel as Unix milliseconds built
 * by At, so intervals compare as pairs of longs.
 */
using System.Net;
using System.Net.Http.Json;
using Newtonsoft.Json.Linq;

namespace ManicTimeServer.Tests;

/// <summary>The personal day view: untagged time of the published activities, tagging it and taking tags off.</summary>
[Collection(ServerCollection.Name)]
public class DayViewTests
{
	private readonly ServerProcess _server;

	public DayViewTests(ServerFixture fixture)
	{
		_server = fixture.Server;
	}

	[Fact]
	public async Task Tagged_time_leaves_the_untagged_time_and_comes_back_when_its_tag_is_deleted()
	{
		var token = await _server.GetTokenAsync(ServerFixture.AdminName, ServerFixture.AdminPassword);
		// On the shared server the timeline may already exist from another test; PublishDayAsync
		// then leaves the data as it is.
		await PublishDayAsync(_server, token);

		var before = await GetUntaggedAsync(_server, token);
		using var saved = await _server.SendAsync(HttpMethod.Post, "ui-api/personal/dayView/saveTag", token, new
		{
			tagCombination = "Project A, Design",
			notes = "Mockups",
			timeIntervals = new[] { new { fromMilliSeconds = At(9), toMilliSeconds = At(10) } },
			date = "2026-11-02",
			isBillable = true
		});
		var tagged = JObject.Parse(await saved.Content.ReadAsStringAsync());
		var afterTagging = await GetUntaggedAsync(_server, token);
		var activity = Assert.Single((JArray)tagged["activities"]!);
		using var deleted = await _server.SendAsync(HttpMethod.Post, $"ui-api/personal/dayView/deleteTag?activityId={activity["activityId"]}", token);
		var afterDeleting = await GetUntaggedAsync(_server, token);

		// The activities run 09:00–09:30 and 09:30–11:00 and come back as one untagged interval
		// from At(9) to At(11). Tagging At(9)–At(10) leaves At(10)–At(11), and deleting the tag by
		// the activity id from the save answer restores the whole span.
		Assert.Equal(new[] { (At(9), At(11)) }, before);
		Assert.Equal(HttpStatusCode.OK, saved.StatusCode);
		Assert.Equal("Mockups", (string?)activity["textData"]);
		Assert.True((bool?)activity["isBillable"]);
		Assert.Equal(new[] { (At(10), At(11)) }, afterTagging);
		Assert.Equal(HttpStatusCode.OK, deleted.StatusCode);
		Assert.Equal(new[] { (At(9), At(11)) }, afterDeleting);
	}

	[Fact]
	public async Task With_a_tag_combination_list_only_its_tags_are_taken()
	{
		var token = await _server.GetTokenAsync(ServerFixture.AdminName, ServerFixture.AdminPassword);
		await PublishDayAsync(_server, token);
		// The response is disposed at once and its status not checked; the save below relies only
		// on the list being set.
		using (await _server.SendApiAsync(HttpMethod.Post, "api/tagCombinationList", token, new { tagCombinations = new[] { "Project A, Design", "Project A, Code" } }))
		{
		}

		using var refused = await _server.SendAsync(HttpMethod.Post, "ui-api/personal/dayView/saveTag", token, new
		{
			tagCombination = "Project Z",
			timeIntervals = new[] { new { fromMilliSeconds = At(10), toMilliSeconds = At(11) } },
			date = "2026-11-02"
		});

		Assert.Equal(HttpStatusCode.NotAcceptable, refused.StatusCode);
	}

	[Fact]
	public async Task A_demo_visitor_deletes_no_days_data_and_gets_neither_the_reports_progress_nor_the_setup_user_check()
	{
		// A server of its own with demo mode switched on in its settings.
		await using var server = new ServerProcess(new { demo = new { enabled = true } });
		await server.RunAsync("addadmin", "-u", "demo@example.com", "-p", "Demo-Pass-123");
		await server.StartAsync();
		var token = await server.GetTokenAsync("demo@example.com", "Demo-Pass-123");
		await PublishDayAsync(server, token);
		using var visitor = server.CreateBrowser();
		visitor.DefaultRequestHeaders.Add("DemoUserRole", "4");
		// The visitor fetches the home page first, discarding the answer, and makes the calls
		// below with the same client and its DemoUserRole header.
		using (await visitor.GetAsync(""))
		{
		}

		using var deleted = await visitor.PostAsJsonAsync("ui-api/personal/dayView/deleteDataByDay", new
		{
			timeIntervals = new[] { new { fromMilliSeconds = At(0), toMilliSeconds = At(23) } },
			date = "2026-11-02",
			environmentIds = new[] { "env-1" }
		});
		using var progress = await visitor.GetAsync("ui-api/diagnostics/getReportProgress");
		using var checkedUser = await visitor.GetAsync("ui-api/setup-obsolete/checkUser?clientUsername=DOM%5Cjane&updateClientPassword=true");

		// The whole-day delete asked for by the visitor left the activities in place, since the
		// untagged time still spans At(9) to At(11).
		Assert.Equal(new[] { (At(9), At(11)) }, await GetUntaggedAsync(server, token));
		Assert.Equal(HttpStatusCode.Forbidden, progress.StatusCode);
		Assert.Equal(HttpStatusCode.Forbidden, checkedUser.StatusCode);
	}

	private static async Task PublishDayAsync(ServerProcess server, string token)
	{
		using var published = await server.SendApiAsync(HttpMethod.Post, "api/timelines", token, new { timelineKey = "dayview-apps", name = "Applications", schema = new { name = "ManicTime/Applications" } });
		// Conflict means the timeline key is already published on this server, so the day's
		// activities are taken to be there and the changes are not sent again.
		if (published.StatusCode == HttpStatusCode.Conflict)
		{
			return;
		}

		// The three creates make one group and two back-to-back activities in it; the call must
		// succeed.
		using var changes = await server.SendApiAsync(HttpMethod.Post, "api/timelines/dayview-apps/changes", token, new
		{
			expectedLastChangeId = (string?)null,
			schema = new { name = "ManicTime/Applications" },
			changes = new object[]
			{
				new { changeType = "Create", entityType = "Group", entityId = "g1", values = new { Name = "Notepad" } },
				new { changeType = "Create", entityType = "Activity", entityId = "a1", values = new { StartTime = "2026-11-02T09:00:00", EndTime = "2026-11-02T09:30:00", GroupId = "g1" } },
				new { changeType = "Create", entityType = "Activity", entityId = "a2", values = new { StartTime = "2026-11-02T09:30:00", EndTime = "2026-11-02T11:00:00", GroupId = "g1" } }
			}
		});
		changes.EnsureSuccessStatusCode();
	}

	private static async Task<(long, long)[]> GetUntaggedAsync(ServerProcess server, string token)
	{
		using var response = await server.SendAsync(HttpMethod.Get, "ui-api/personal/dayView/untagged?dayDate=2026-11-02", token);
		// Maps each dateIntervals item to a start and end pair in milliseconds, in the order the
		// server gives them.
		return ((JArray)JObject.Parse(await response.Content.ReadAsStringAsync())["dateIntervals"]!)
			.Select(a => ((long)a["start"]!, (long)a["end"]!))
			.ToArray();
	}

	/// <summary>The web UI's time: milliseconds of the local clock time on the day.</summary>
	private static long At(int hour)
	{
		// Uses a zero offset, so At(9) is hour 9 of the test day in UTC, as Unix milliseconds.
		return new DateTimeOffset(2026, 11, 2, hour, 0, 0, TimeSpan.Zero).ToUnixTimeMilliseconds();
	}
}

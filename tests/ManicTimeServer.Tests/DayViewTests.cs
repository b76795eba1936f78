using System.Net;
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
		await PublishDayAsync(token);

		var before = await GetUntaggedAsync(token);
		using var saved = await _server.SendAsync(HttpMethod.Post, "ui-api/personal/dayView/saveTag", token, new
		{
			tagCombination = "Project A, Design",
			notes = "Mockups",
			timeIntervals = new[] { new { fromMilliSeconds = At(9), toMilliSeconds = At(10) } },
			date = "2026-11-02",
			isBillable = true
		});
		var tagged = JObject.Parse(await saved.Content.ReadAsStringAsync());
		var afterTagging = await GetUntaggedAsync(token);
		var activity = Assert.Single((JArray)tagged["activities"]!);
		using var deleted = await _server.SendAsync(HttpMethod.Post, $"ui-api/personal/dayView/deleteTag?activityId={activity["activityId"]}", token);
		var afterDeleting = await GetUntaggedAsync(token);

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
		await PublishDayAsync(token);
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

	private async Task PublishDayAsync(string token)
	{
		using var published = await _server.SendApiAsync(HttpMethod.Post, "api/timelines", token, new { timelineKey = "dayview-apps", name = "Applications", schema = new { name = "ManicTime/Applications" } });
		if (published.StatusCode == HttpStatusCode.Conflict)
		{
			return;
		}

		using var changes = await _server.SendApiAsync(HttpMethod.Post, "api/timelines/dayview-apps/changes", token, new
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

	private async Task<(long, long)[]> GetUntaggedAsync(string token)
	{
		using var response = await _server.SendAsync(HttpMethod.Get, "ui-api/personal/dayView/untagged?dayDate=2026-11-02", token);
		return ((JArray)JObject.Parse(await response.Content.ReadAsStringAsync())["dateIntervals"]!)
			.Select(a => ((long)a["start"]!, (long)a["end"]!))
			.ToArray();
	}

	/// <summary>The web UI's time: milliseconds of the local clock time on the day.</summary>
	private static long At(int hour)
	{
		return new DateTimeOffset(2026, 11, 2, hour, 0, 0, TimeSpan.Zero).ToUnixTimeMilliseconds();
	}
}

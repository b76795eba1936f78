/*
 * Tests the api endpoints a desktop client uses to publish timelines, upload and download changes,
 * set properties, keep a tag combination list and upload screenshots. Most tests share the
 * fixture's server and administrator, so each uses a timeline key of its own; the keep-days test
 * starts its own server because it needs screenshot settings and a restart. Requests go through
 * SendApiAsync, which adds the v3 media type and env-1 headers, or are built by hand where a test
 * needs headers that helper can't set. PublishAsync, ReadAsync and SendScreenshotAsync are shared
 * steps that parse JSON or throw on failure.
 */
using System.Net;
using Newtonsoft.Json.Linq;

namespace ManicTimeServer.Tests;

/// <summary>The <c>api/</c> endpoints a desktop client publishes its timelines with.</summary>
[Collection(ServerCollection.Name)]
public class TimelinesApiTests
{
	/// <summary>
	/// The collection's shared server, so timelines from other tests are there too.
	/// </summary>
	private readonly ServerProcess _server;

	public TimelinesApiTests(ServerFixture fixture)
	{
		_server = fixture.Server;
	}

	[Fact]
	public async Task A_published_timeline_is_listed_and_read_and_a_second_publish_is_refused()
	{
		var token = await GetTokenAsync();
		var timeline = new { timelineKey = "publish-1", name = "Applications", schema = new { name = "ManicTime/Applications" }, properties = new[] { new { name = "color", value = "#ff0000" } } };

		using var published = await _server.SendApiAsync(HttpMethod.Post, "api/timelines", token, timeline);
		// Publishing the same key again is expected to answer 409.
		using var again = await _server.SendApiAsync(HttpMethod.Post, "api/timelines", token, timeline);
		using var list = await _server.SendApiAsync(HttpMethod.Get, "api/timelines?ownedOnly=true", token);
		// The environment read back comes from the env-1 headers SendApiAsync sent when
		// publishing.
		using var single = await _server.SendApiAsync(HttpMethod.Get, "api/timelines/publish-1?includeAllPropertyValues=true", token);
		using var missing = await _server.SendApiAsync(HttpMethod.Get, "api/timelines/no-such-timeline", token);

		Assert.Equal(HttpStatusCode.OK, published.StatusCode);
		Assert.Equal(HttpStatusCode.Conflict, again.StatusCode);
		var timelines = (JArray)(await ReadAsync(list))["timelines"]!;
		Assert.Contains(timelines, a => (string?)a["timelineKey"] == "publish-1");
		var read = await ReadAsync(single);
		Assert.Equal("env-1", (string?)read["environment"]!["environmentId"]);
		Assert.Equal("#ff0000", (string?)read["properties"]![0]!["value"]);
		Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
	}

	[Fact]
	public async Task Uploaded_changes_are_downloaded_after_a_change_id_and_a_stale_upload_is_refused()
	{
		var token = await GetTokenAsync();
		await PublishAsync(token, "changes-1");
		// Group g1 is created before activity a1, which refers to it; the download keeps that
		// order.
		var changes = new[]
		{
			new { changeType = "Create", entityType = "Group", entityId = "g1", values = (object)new { Name = "Notepad" } },
			new { changeType = "Create", entityType = "Activity", entityId = "a1", values = (object)new { StartTime = "2026-12-10T09:00:00", EndTime = "2026-12-10T09:30:00", GroupId = "g1" } }
		};

		// A null expectedLastChangeId is accepted while the timeline has no changes yet.
		using var uploaded = await _server.SendApiAsync(HttpMethod.Post, "api/timelines/changes-1/changes", token, new { expectedLastChangeId = (string?)null, schema = new { name = "ManicTime/Applications" }, changes });
		var lastChangeId = (string?)(await ReadAsync(uploaded))["lastChangeId"];
		using var all = await _server.SendApiAsync(HttpMethod.Get, "api/timelines/changes-1/changes", token);
		var downloaded = (JArray)(await ReadAsync(all))["changes"]!;
		// Asking after the first change's id leaves only the second, a1.
		using var after = await _server.SendApiAsync(HttpMethod.Get, $"api/timelines/changes-1/changes?afterChangeId={downloaded[0]["changeId"]}", token);
		// The with expression copies the first change with entityId g2; sending a null expected id
		// again once changes exist is stale, so 409 is expected.
		using var stale = await _server.SendApiAsync(HttpMethod.Post, "api/timelines/changes-1/changes", token, new { expectedLastChangeId = (string?)null, schema = new { name = "ManicTime/Applications" }, changes = new[] { changes[0] with { entityId = "g2" } } });

		Assert.Equal(HttpStatusCode.OK, uploaded.StatusCode);
		Assert.Equal(new[] { "g1", "a1" }, downloaded.Select(a => (string)a["entityId"]!));
		// The lastChangeId an upload returns is the id of its last change.
		Assert.Equal(lastChangeId, (string?)downloaded[1]["changeId"]);
		Assert.Equal("a1", (string?)Assert.Single((JArray)(await ReadAsync(after))["changes"]!)["entityId"]);
		Assert.Equal(HttpStatusCode.Conflict, stale.StatusCode);
	}

	[Fact]
	public async Task Properties_are_set_and_deleted_by_timestamp_and_a_deleted_timeline_is_gone()
	{
		var token = await GetTokenAsync();
		// The timestamp from the publish answer guards the property update.
		var timestamp = (string?)(await PublishAsync(token, "properties-1"))["timestamp"];
		// Sets icon and deletes the color set when publishing, leaving only icon.
		var update = new { timestamp, properties = new object[] { new { name = "icon", value = "AAAA" }, new { name = "color", action = "delete" } } };

		using var updated = await _server.SendApiAsync(HttpMethod.Post, "api/timelines/properties-1/properties", token, update);
		// The same update again carries the now old timestamp, so 409 is expected.
		using var outdated = await _server.SendApiAsync(HttpMethod.Post, "api/timelines/properties-1/properties", token, update);
		using var deleted = await _server.SendApiAsync(HttpMethod.Delete, "api/timelines/properties-1", token);
		using var gone = await _server.SendApiAsync(HttpMethod.Get, "api/timelines/properties-1", token);

		Assert.Equal(HttpStatusCode.OK, updated.StatusCode);
		Assert.Equal(new[] { "icon" }, ((JArray)(await ReadAsync(updated))["properties"]!).Select(a => (string)a["name"]!));
		Assert.Equal(HttpStatusCode.Conflict, outdated.StatusCode);
		Assert.Equal(HttpStatusCode.OK, deleted.StatusCode);
		Assert.Equal(HttpStatusCode.NotFound, gone.StatusCode);
	}

	[Fact]
	public async Task The_tag_combination_list_is_saved_without_doubles_and_answers_not_modified_by_etag()
	{
		var token = await GetTokenAsync();

		// Entries are expected trimmed, blanks dropped and case-insensitive doubles dropped
		// keeping the first spelling: the four entries become Project A, Design and Project A,
		// Code.
		using var saved = await _server.SendApiAsync(HttpMethod.Post, "api/tagCombinationList", token, new { tagCombinations = new[] { "Project A, Design", " Project A, Code ", "", "project a, design" } });
		using var read = await _server.SendApiAsync(HttpMethod.Get, "api/tagCombinationList", token);
		// Built by hand to send If-None-Match with the ETag of the earlier read, which
		// SendApiAsync can't add; an unchanged list answers 304.
		var request = new HttpRequestMessage(HttpMethod.Get, "api/tagCombinationList");
		request.Headers.Accept.ParseAdd(ServerProcess.ApiMediaType);
		request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
		request.Headers.IfNoneMatch.Add(read.Headers.ETag!);
		using var notModified = await _server.Client.SendAsync(request);

		Assert.Equal(new[] { "Project A, Design", "Project A, Code" }, ((JArray)(await ReadAsync(read))["tagCombinations"]!).Select(a => (string)a!));
		Assert.Equal(HttpStatusCode.NotModified, notModified.StatusCode);
	}

	[Fact]
	public async Task A_tag_combination_list_sent_in_v3_by_a_client_accepting_json_is_saved_and_answered()
	{
		// Body in the v3 media type but Accept plain JSON; the answer must still be JSON the test
		// can parse.
		var request = new HttpRequestMessage(HttpMethod.Post, "api/tagCombinationList")
		{
			Content = new StringContent("{\"tagCombinations\":[\"Project C, Review\"]}", System.Text.Encoding.UTF8, ServerProcess.ApiMediaType)
		};
		request.Headers.Accept.ParseAdd("application/json");
		request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", await GetTokenAsync());

		using var saved = await _server.Client.SendAsync(request);

		Assert.Equal(HttpStatusCode.OK, saved.StatusCode);
		Assert.Equal("Project C, Review", (string?)(await ReadAsync(saved))["tagCombinations"]![0]);
	}

	[Fact]
	public async Task A_screenshot_is_uploaded_for_a_known_environment_only()
	{
		var token = await GetTokenAsync();
		await PublishAsync(token, "screenshots-1");
		var image = new ByteArrayContent(new byte[] { 0xFF, 0xD8, 0xFF, 0xD9 });
		image.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("image/jpeg");

		using var uploaded = await SendScreenshotAsync(token, "env-1", image);
		// env-unknown appears only in the path, and with no such known environment the upload is
		// expected to answer 400.
		using var unknown = await SendScreenshotAsync(token, "env-unknown", image);
		using var settings = await _server.SendApiAsync(HttpMethod.Get, "api/screenshots", token);

		Assert.Equal(HttpStatusCode.OK, uploaded.StatusCode);
		// Exactly one file on disk, from the accepted upload, under Data/Screenshots of the shared
		// server.
		Assert.Single(Directory.GetFiles(Path.Combine(_server.Folder, "Data", "Screenshots"), "*.jpeg", SearchOption.AllDirectories));
		Assert.Equal(HttpStatusCode.BadRequest, unknown.StatusCode);
		var environment = ((JArray)(await ReadAsync(settings))["environments"]!).Single(a => (string?)a["environmentId"] == "env-1");
		// lastSequence follows the sequence=1 sent with the upload.
		Assert.Equal(1, (int?)environment["lastSequence"]);
	}

	[Fact]
	public async Task Screenshots_older_than_the_keep_days_are_gone_after_the_next_start()
	{
		// keepDays 2, with one screenshot three days old and one from now: only the older one is
		// past the limit.
		await using var server = new ServerProcess(new { screenshots = new { enabled = true, keepDays = 2 } });
		await server.RunAsync("addadmin", "-u", "keeper@example.com", "-p", "Keeper-Pass-123");
		await server.StartAsync();
		var token = await server.GetTokenAsync("keeper@example.com", "Keeper-Pass-123");
		using var published = await server.SendApiAsync(HttpMethod.Post, "api/timelines", token, new { timelineKey = "keep-1", name = "Applications", schema = new { name = "ManicTime/Applications" } });
		foreach (var (time, sequence) in new[] { (DateTimeOffset.Now.AddDays(-3), 1), (DateTimeOffset.Now, 2) })
		{
			// The time carries its offset, escaped so the + of the offset isn't read as a space in
			// the query.
			var request = new HttpRequestMessage(HttpMethod.Post, $"api/screenshots/env-1?time={Uri.EscapeDataString(time.ToString("yyyy-MM-ddTHH:mm:sszzz"))}&width=1920&height=1080&sequence={sequence}")
			{
				Content = new ByteArrayContent(new byte[] { 0xFF, 0xD8, 0xFF, 0xD9 }) { Headers = { ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("image/jpeg") } }
			};
			request.Headers.Accept.ParseAdd(ServerProcess.ApiMediaType);
			request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
			using var uploaded = await server.Client.SendAsync(request);
			uploaded.EnsureSuccessStatusCode();
		}

		await server.StopAsync();
		await server.StartAsync();
		var folder = Path.Combine(server.Folder, "Data", "Screenshots");
		// Removal may finish after the start returns, so the file count is polled for up to 10
		// seconds.
		for (var until = DateTime.UtcNow.AddSeconds(10); Directory.GetFiles(folder, "*.jpeg", SearchOption.AllDirectories).Length > 1 && DateTime.UtcNow < until; await Task.Delay(100))
		{
		}

		var kept = Assert.Single(Directory.GetFiles(folder, "*.jpeg", SearchOption.AllDirectories));
		// The kept file's name is expected to start with today's local date, so it is the recent
		// upload.
		Assert.StartsWith(DateTimeOffset.Now.ToString("yyyy-MM-dd"), Path.GetFileName(kept));
	}

	private async Task<HttpResponseMessage> SendScreenshotAsync(string token, string environmentId, HttpContent image)
	{
		// The path carries the environment under test while the header always says env-1; %2B is
		// an escaped + for the +01:00 offset.
		var request = new HttpRequestMessage(HttpMethod.Post, $"api/screenshots/{environmentId}?time=2026-12-10T09:15:30%2B01:00&width=1920&height=1080&sequence=1&applicationChanged=true") { Content = image };
		request.Headers.Accept.ParseAdd(ServerProcess.ApiMediaType);
		request.Headers.Add("ManicTime-Env-EnvironmentId", "env-1");
		request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
		return await _server.Client.SendAsync(request);
	}

	private async Task<JObject> PublishAsync(string token, string timelineKey)
	{
		// Publishes with the env-1 headers and a color property, and returns the answer's JSON,
		// including the timestamp the property test needs.
		using var response = await _server.SendApiAsync(HttpMethod.Post, "api/timelines", token, new { timelineKey, name = "Applications", schema = new { name = "ManicTime/Applications" }, properties = new[] { new { name = "color", value = "#ff0000" } } });
		response.EnsureSuccessStatusCode();
		return await ReadAsync(response);
	}

	private Task<string> GetTokenAsync()
	{
		return _server.GetTokenAsync(ServerFixture.AdminName, ServerFixture.AdminPassword);
	}

	private static async Task<JObject> ReadAsync(HttpResponseMessage response)
	{
		return JObject.Parse(await response.Content.ReadAsStringAsync());
	}
}

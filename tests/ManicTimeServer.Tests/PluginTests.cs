/*
 * Checks the server's calls to outside services on the shared server: the latest-version
 * notification served by the manictime-web stub, and the Jira plug-in served by the Jira stub.
 * Both stubs are started by ServerFixture, and the Jira port comes from it. The Jira tests cover
 * disconnecting and the settings answer before a connection, then the OAuth connect, a refused
 * code and the saved issue statuses marked in the settings form.
 */
using System.Net;
using Newtonsoft.Json.Linq;

namespace ManicTimeServer.Tests;

/// <summary>The outside services the server works with: the latest-version check and the Jira plug-in, against their stand-ins.</summary>
[Collection(ServerCollection.Name)]
public class PluginTests
{
	private readonly ServerFixture _fixture;
	private readonly ServerProcess _server;

	public PluginTests(ServerFixture fixture)
	{
		_fixture = fixture;
		_server = fixture.Server;
	}

	[Fact]
	public async Task A_newer_version_becomes_a_notification_that_is_marked_read()
	{
		var token = await _server.GetTokenAsync(ServerFixture.AdminName, ServerFixture.AdminPassword);

		// The notification is picked by containing the fixture's LatestVersion, and Single fails
		// if there are none or more than one.
		var notification = (await ReadArrayAsync(await _server.SendAsync(HttpMethod.Get, "ui-api/notifications", token)))
			.Single(a => ((string?)a["content"])!.Contains(ServerFixture.LatestVersion));
		using var marked = await _server.SendAsync(HttpMethod.Post, "ui-api/notifications/markAsRead", token, new { notificationIds = new[] { (int)notification["id"]! } });
		var read = (await ReadArrayAsync(await _server.SendAsync(HttpMethod.Get, "ui-api/notifications", token))).Single(a => (int?)a["id"] == (int?)notification["id"]);

		Assert.True((bool?)notification["isNew"]);
		Assert.Equal(HttpStatusCode.OK, marked.StatusCode);
		Assert.False((bool?)read["isNew"]);
	}

	[Fact]
	public async Task Jira_settings_before_connecting_answer_not_found_and_only_a_post_disconnects()
	{
		var token = await _server.GetTokenAsync(ServerFixture.AdminName, ServerFixture.AdminPassword);
		// A GET on disconnect must be rejected with 405; only the POST after it may disconnect.
		using var linked = await _server.SendAsync(HttpMethod.Get, "ui-api/jira/disconnect", token);
		// Disconnecting first makes "not connected" hold even if the connect test ran earlier
		// against the shared server.
		using var disconnected = await _server.SendAsync(HttpMethod.Post, "ui-api/jira/disconnect", token);

		using var settings = await _server.SendAsync(HttpMethod.Get, "ui-api/jira/settings", token);

		Assert.Equal(HttpStatusCode.MethodNotAllowed, linked.StatusCode);
		Assert.Equal(HttpStatusCode.OK, disconnected.StatusCode);
		Assert.Equal(HttpStatusCode.NotFound, settings.StatusCode);
		Assert.Equal("Jira is not connected.", await settings.Content.ReadAsStringAsync());
	}

	[Fact]
	public async Task Jira_is_connected_by_its_authorisation_code_and_lists_the_sites_projects_and_statuses_marking_the_saved_ones()
	{
		var token = await _server.GetTokenAsync(ServerFixture.AdminName, ServerFixture.AdminPassword);
		// A separate client with redirects off keeps the stub's 302 answer, so its Location can be
		// sent to the server.
		using var jira = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
		var callback = $"http://localhost:{_server.Port}/ui-api/jira/callback";

		// The redirect URI names localhost and the server port, and the stub sends its Location
		// back to that callback path.
		using var authorized = await jira.GetAsync($"http://127.0.0.1:{_fixture.JiraPort}/authorize?client_id=jira-client&redirect_uri={Uri.EscapeDataString(callback)}&state=s1");
		using var connected = await _server.SendAsync(HttpMethod.Get, authorized.Headers.Location!.PathAndQuery.TrimStart('/'), token);
		// An unknown code must redirect to the Jira error page and must not undo the connection
		// made just before.
		using var refused = await _server.SendAsync(HttpMethod.Get, "ui-api/jira/callback?code=bogus", token);
		using var saved = await _server.SendAsync(HttpMethod.Post, "ui-api/jira/settings", token, new
		{
			issueStatuses = new[]
			{
				new { id = "1", statusName = "To Do", isSelected = true }, new { id = "2", statusName = "Done", isSelected = false },
				new { id = "3", statusName = "In Progress", isSelected = true }
			}
		});
		var form = JObject.Parse(await (await _server.SendAsync(HttpMethod.Get, "ui-api/jira/settings", token)).Content.ReadAsStringAsync());

		Assert.Equal(HttpStatusCode.Redirect, connected.StatusCode);
		Assert.EndsWith("/myPlugins/jira/settings", connected.Headers.Location!.OriginalString);
		Assert.Contains("/myPlugins/error/Jira", refused.Headers.Location!.OriginalString);
		// The labels are gathered from the options of every field, so projects and statuses are
		// checked together.
		var labels = form.SelectTokens("$.fields[*].options[*].label").Select(a => (string)a!).ToArray();
		Assert.Contains("Alpha", labels);
		Assert.Contains("Beta", labels);
		Assert.Contains("Done", labels);
		// Only the statuses saved with isSelected true (ids 1 and 3) are listed as selected in the
		// IssueList field, in that order.
		Assert.Equal(new[] { "1", "3" }, form.SelectToken("$.fields[?(@.name == 'IssueList')].selected")!.Select(a => (string)a!));
	}

	/// <summary>
	/// Same contract as a typed read: disposes the response, throws on a non-success status and
	/// parses the body as a JSON array.
	/// </summary>
	private static async Task<JArray> ReadArrayAsync(HttpResponseMessage response)
	{
		using (response)
		{
			response.EnsureSuccessStatusCode();
			return JArray.Parse(await response.Content.ReadAsStringAsync());
		}
	}
}

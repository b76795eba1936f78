/*
 * Tests what an administrator configures for desktop clients: client settings profiles, the
 * generated tracker setup file with its access token, and a setup stored by an older server as
 * XML. Three tests use the shared fixture's server and its administrator. The XML test builds its
 * own server, runs initdb, writes the legacy document straight into the SQLite database, then adds
 * an administrator and starts the server. Each test sends all its requests before asserting on
 * them.
 */
using System.Buffers.Text;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ManicTimeServer.Tests;

/// <summary>What an administrator gives desktop clients: client settings profiles and the setup file.</summary>
[Collection(ServerCollection.Name)]
public class SetupTests
{
	/// <summary>
	/// The collection's shared server, so profiles and setup saved here persist into other tests.
	/// </summary>
	private readonly ServerProcess _server;

	public SetupTests(ServerFixture fixture)
	{
		_server = fixture.Server;
	}

	[Fact]
	public async Task A_client_settings_profile_for_a_user_reaches_that_users_client_with_its_password()
	{
		var token = await _server.GetTokenAsync(ServerFixture.AdminName, ServerFixture.AdminPassword);

		// The password has spaces around it; the client settings read below expect it trimmed to
		// s3cret.
		using var saved = await _server.SendAsync(HttpMethod.Post, "ui-api/clientsettings", token, new
		{
			name = "Office",
			enabled = true,
			users = new[] { ServerFixture.AdminName },
			passwordOverride = true,
			updatePassword = true,
			password = " s3cret ",
			tagConflictStrategy = "FillBlanks"
		});
		// trackingScheduleFrom is not a time of day, so this profile must be refused.
		using var badTime = await _server.SendAsync(HttpMethod.Post, "ui-api/clientsettings", token, new
		{
			name = "Night",
			enabled = true,
			users = Array.Empty<string>(),
			trackingScheduleOverride = true,
			trackingScheduleWeekdays = new[] { "1" },
			trackingScheduleFrom = "late",
			trackingScheduleTo = "06:00"
		});
		// Read as the admin's desktop client: the Office profile names this user, so its forced
		// password reaches the database section.
		using var client = await _server.SendApiAsync(HttpMethod.Get, "api/clientSettings", token);
		var settings = JObject.Parse(await client.Content.ReadAsStringAsync());
		var profiles = JArray.Parse(await (await _server.SendAsync(HttpMethod.Get, "ui-api/clientsettings", token)).Content.ReadAsStringAsync());

		Assert.Equal(HttpStatusCode.OK, saved.StatusCode);
		Assert.False(badTime.IsSuccessStatusCode);
		Assert.Equal("s3cret", (string?)settings.SelectToken("database.forcedPassword"));
		var office = profiles.Single(a => (string?)a["name"] == "Office");
		// The profile list for the page is expected to leave out the database section, so the
		// password is not echoed there.
		Assert.Null(office.SelectToken("settings.database"));
	}

	[Fact]
	public async Task The_setup_file_names_the_server_and_the_user_and_is_kept_without_its_token()
	{
		var token = await _server.GetTokenAsync(ServerFixture.AdminName, ServerFixture.AdminPassword);
		var form = new MultipartFormDataContent
		{
			{ new StringContent("custom"), "dataFolderOption" },
			{ new StringContent("D:\\MT"), "dataFolder" },
			{ new StringContent(_server.Client.BaseAddress!.ToString()), "serverUrl" },
			{ new StringContent(ServerFixture.AdminName), "clientUsername" }
		};
		var post = new HttpRequestMessage(HttpMethod.Post, "ui-api/setup") { Content = form };
		post.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

		// The test expects the body 1 for a username with no account.
		using var unknownUser = await _server.SendAsync(HttpMethod.Get, "ui-api/setup/checkUser?clientUsername=nobody@example.com", token);
		using var file = await _server.Client.SendAsync(post);
		var written = JObject.Parse(await file.Content.ReadAsStringAsync());
		var kept = JObject.Parse(await (await _server.SendAsync(HttpMethod.Get, "ui-api/setup", token)).Content.ReadAsStringAsync());

		Assert.Equal("1", await unknownUser.Content.ReadAsStringAsync());
		Assert.Equal("ManicTimeTrackerSettings.json", file.Content.Headers.ContentDisposition!.FileName);
		Assert.Equal(ServerFixture.AdminName, (string?)written.SelectToken("server.username"));
		Assert.Equal("D:\\MT", (string?)written.SelectToken("paths.dataDir"));
		Assert.False(string.IsNullOrEmpty((string?)written.SelectToken("server.accessToken")));
		// The setup kept on the server and read back through GET has no accessToken, though the
		// downloaded file has one.
		Assert.Null(kept.SelectToken("server.accessToken"));
	}

	[Fact]
	public async Task The_setup_files_access_token_signs_the_tracker_in_as_its_user_and_signs_no_other_token()
	{
		var token = await _server.GetTokenAsync(ServerFixture.AdminName, ServerFixture.AdminPassword);
		var post = new HttpRequestMessage(HttpMethod.Post, "ui-api/setup")
		{
			Content = new MultipartFormDataContent { { new StringContent(_server.Client.BaseAddress!.ToString()), "serverUrl" }, { new StringContent(ServerFixture.AdminName), "clientUsername" } }
		};
		post.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
		using var file = await _server.Client.SendAsync(post);
		// The tracker's token is taken from the generated file.
		var accessToken = (string)JObject.Parse(await file.Content.ReadAsStringAsync()).SelectToken("server.accessToken")!;
		// Published with the admin's own token, so the timeline belongs to the admin.
		using var published = await _server.SendApiAsync(HttpMethod.Post, "api/timelines", token, new { timelineKey = "setup-token-1", name = "Applications", schema = new { name = "ManicTime/Applications" } });
		// A forged token: the first dot-separated part of the admin's token plus an expiry one
		// hour ahead in Unix seconds, signed with HMAC-SHA256 keyed by the setup access token and
		// Base64Url-encoded. For a token A.B.C the payload is A.<seconds>. The server must refuse
		// it, so the access token does not work as a key for signing others.
		var payload = token.Split('.')[0] + "." + DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds();
		var madeToken = payload + "." + Base64Url.EncodeToString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(accessToken), Encoding.UTF8.GetBytes(payload)));

		using var settings = await _server.SendApiAsync(HttpMethod.Get, "api/clientSettings", accessToken);
		// Listing owned timelines with the access token finds the one the admin published, showing
		// the token signs in as the admin.
		using var timelines = await _server.SendApiAsync(HttpMethod.Get, "api/timelines?ownedOnly=true", accessToken);
		using var made = await _server.SendApiAsync(HttpMethod.Get, "api/timelines", madeToken);

		Assert.Equal(HttpStatusCode.OK, settings.StatusCode);
		Assert.Equal(HttpStatusCode.OK, timelines.StatusCode);
		Assert.Contains("setup-token-1", await timelines.Content.ReadAsStringAsync());
		Assert.Equal(HttpStatusCode.Unauthorized, made.StatusCode);
	}

	[Fact]
	public async Task An_older_servers_xml_setup_is_shown_by_the_setup_page_after_the_start()
	{
		await using var server = new ServerProcess();
		await server.RunAsync("initdb");
		// Pooling=False closes the file when the connection is disposed, before the server opens
		// the database.
		using (var connection = new SqliteConnection($"Data Source={Path.Combine(server.Folder, "Data", "ManicTimeServer.db")};Pooling=False"))
		{
			connection.Open();
			using var command = connection.CreateCommand();
			// The legacy row: Content is JSON whose Setup value is the old XML document.
			command.CommandText = "INSERT INTO Documents (DocumentType, Id, UpdatedUtcTime, Content) VALUES ('ServerSettings', '1', '2020-01-01 00:00:00', $content)";
			command.Parameters.AddWithValue("$content", JsonConvert.SerializeObject(new
			{
				Setup = "<ManicTimeSettings><DataDirectory><Path>D:\\MT</Path></DataDirectory><TimelinePublisher><PublishInterval>15</PublishInterval></TimelinePublisher>" +
				        "<UserSettings><AllowEdit>false</AllowEdit></UserSettings><Servers><Server><Url>http://old.example/</Url><Username>DOM\\jane</Username></Server></Servers></ManicTimeSettings>"
			}));
			command.ExecuteNonQuery();
		}

		await server.RunAsync("addadmin", "-u", "legacy@example.com", "-p", "Legacy-Pass-123");
		await server.StartAsync();
		var token = await server.GetTokenAsync("legacy@example.com", "Legacy-Pass-123");

		var setup = JObject.Parse(await (await server.SendAsync(HttpMethod.Get, "ui-api/setup", token)).Content.ReadAsStringAsync());

		// Each XML element is expected in the JSON setup: Url as server.url, Username as
		// server.username, PublishInterval 15 as server.syncInterval, Path as paths.dataDir and
		// AllowEdit false as general.allowEditSettings.
		Assert.Equal("http://old.example/", (string?)setup.SelectToken("server.url"));
		Assert.Equal("DOM\\jane", (string?)setup.SelectToken("server.username"));
		Assert.Equal(15, (int?)setup.SelectToken("server.syncInterval"));
		Assert.Equal("D:\\MT", (string?)setup.SelectToken("paths.dataDir"));
		Assert.False((bool?)setup.SelectToken("general.allowEditSettings"));
	}
}

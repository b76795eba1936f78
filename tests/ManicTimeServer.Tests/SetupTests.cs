using System.Net;
using Newtonsoft.Json.Linq;

namespace ManicTimeServer.Tests;

/// <summary>What an administrator gives desktop clients: client settings profiles and the setup file.</summary>
[Collection(ServerCollection.Name)]
public class SetupTests
{
	private readonly ServerProcess _server;

	public SetupTests(ServerFixture fixture)
	{
		_server = fixture.Server;
	}

	[Fact]
	public async Task A_client_settings_profile_for_a_user_reaches_that_users_client_with_its_password()
	{
		var token = await _server.GetTokenAsync(ServerFixture.AdminName, ServerFixture.AdminPassword);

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
		using var client = await _server.SendApiAsync(HttpMethod.Get, "api/clientSettings", token);
		var settings = JObject.Parse(await client.Content.ReadAsStringAsync());
		var profiles = JArray.Parse(await (await _server.SendAsync(HttpMethod.Get, "ui-api/clientsettings", token)).Content.ReadAsStringAsync());

		Assert.Equal(HttpStatusCode.OK, saved.StatusCode);
		Assert.Equal("s3cret", (string?)settings.SelectToken("database.forcedPassword"));
		var office = profiles.Single(a => (string?)a["name"] == "Office");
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

		using var unknownUser = await _server.SendAsync(HttpMethod.Get, "ui-api/setup/checkUser?clientUsername=nobody@example.com", token);
		using var file = await _server.Client.SendAsync(post);
		var written = JObject.Parse(await file.Content.ReadAsStringAsync());
		var kept = JObject.Parse(await (await _server.SendAsync(HttpMethod.Get, "ui-api/setup", token)).Content.ReadAsStringAsync());

		Assert.Equal("1", await unknownUser.Content.ReadAsStringAsync());
		Assert.Equal("ManicTimeTrackerSettings.json", file.Content.Headers.ContentDisposition!.FileName);
		Assert.Equal(ServerFixture.AdminName, (string?)written.SelectToken("server.username"));
		Assert.Equal("D:\\MT", (string?)written.SelectToken("paths.dataDir"));
		Assert.False(string.IsNullOrEmpty((string?)written.SelectToken("server.accessToken")));
		Assert.Null(kept.SelectToken("server.accessToken"));
	}
}

/*
 * Drives the web UI's administration endpoints on the server shared by the test collection,
 * signing in as the fixture's administrator and reading JSON answers through ReadAsync. Since
 * saved data outlives each test, assertions pick out what the test itself saved. The default-role
 * test runs a server of its own because it changes what new users get.
 */
using System.Net;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace ManicTimeServer.Tests;

/// <summary>What an administrator sets in the web UI: teams, role members, general, screenshot and work-free day settings.</summary>
[Collection(ServerCollection.Name)]
public class AdministrationTests
{
	private readonly ServerProcess _server;

	public AdministrationTests(ServerFixture fixture)
	{
		_server = fixture.Server;
	}

	[Fact]
	public async Task A_saved_team_is_listed_with_its_members_and_renamed_by_its_id()
	{
		var token = await GetTokenAsync();

		// Without teamId the save creates a team and answers its id; passing that id back on the
		// next line renames the same team.
		var teamId = await ReadAsync<int>(await _server.SendAsync(HttpMethod.Post, "ui-api/teams/saveTeam?name=Design&userIds=1", token));
		await _server.SendAsync(HttpMethod.Post, $"ui-api/teams/saveTeam?teamId={teamId}&name=Design%20team&userIds=1", token);
		var teams = await ReadAsync<JToken>(await _server.SendAsync(HttpMethod.Get, "ui-api/teams", token));

		// The recursive filter finds the team at any depth of the listing; the count of 1 matches
		// the single id sent in userIds.
		var team = Assert.Single(teams.SelectTokens("$..[?(@.teamId == " + teamId + ")]"));
		Assert.Equal("Design team", (string?)team["name"]);
		Assert.Equal(1, (int?)team["count"]);
	}

	[Fact]
	public async Task Role_members_are_set_from_user_names_and_unknown_names_are_left_out()
	{
		var token = await GetTokenAsync();

		// %3B is an escaped semicolon in the role id. The names go as one newline-separated value;
		// the second has no account, yet the save answers 200.
		using var saved = await _server.SendAsync(HttpMethod.Post, $"ui-api/roles/edit?roleId=Server:%3B2&selectedUsers={Uri.EscapeDataString(ServerFixture.AdminName + "\nunknown@example.com")}", token);
		var role = await ReadAsync<JObject>(await _server.SendAsync(HttpMethod.Get, "ui-api/roles/edit?roleId=Server:%3B2", token));

		Assert.Equal(HttpStatusCode.OK, saved.StatusCode);
		Assert.Equal(new[] { ServerFixture.AdminName }, role["users"]!.Select(a => (string)a!));
	}

	[Fact]
	public async Task General_settings_are_saved_and_read_back_with_an_etag()
	{
		var token = await GetTokenAsync();

		using var saved = await _server.SendAsync(HttpMethod.Post, "ui-api/generalSettings?serverUrl=http://localhost/&language=en&firstDayOfWeek=0&hourFormat24=false&dateFormat=dd.MM.yyyy&decimalSeparator=,&useDecimalHourFormat=false&customCategoriesEnabled=false&csvDelimiter=;&exportDateFormat=Iso", token);
		using var read = await _server.SendAsync(HttpMethod.Get, "ui-api/generalSettings", token);
		var settings = await ReadAsync<JObject>(read);
		// Built by hand to carry If-None-Match with the ETag just read; with no change in between,
		// the server must answer 304.
		var again = new HttpRequestMessage(HttpMethod.Get, "ui-api/generalSettings");
		again.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
		again.Headers.IfNoneMatch.Add(read.Headers.ETag!);
		using var notModified = await _server.Client.SendAsync(again);

		Assert.Equal(HttpStatusCode.OK, saved.StatusCode);
		Assert.Equal(0, (int?)settings["firstDayOfWeek"]);
		Assert.False((bool?)settings["hourFormat24"]);
		Assert.Equal("dd.MM.yyyy", (string?)settings["dateFormat"]);
		Assert.Equal(HttpStatusCode.NotModified, notModified.StatusCode);
	}

	[Fact]
	public async Task Screenshot_settings_are_saved_by_an_administrator_and_need_sign_in()
	{
		var token = await GetTokenAsync();

		// Written as screenshotsEnabled and daysLimitValue but read back as enabled and keepDays.
		using var saved = await _server.SendAsync(HttpMethod.Post, "ui-api/screenshotsSettings?screenshotsEnabled=true&isPathDefault=true&daysLimitValue=7", token);
		var settings = await ReadAsync<JObject>(await _server.SendAsync(HttpMethod.Get, "ui-api/screenshotsSettings", token));
		using var anonymous = await _server.SendAsync(HttpMethod.Get, "ui-api/screenshotsSettings", null);

		Assert.Equal(HttpStatusCode.OK, saved.StatusCode);
		Assert.True((bool?)settings["enabled"]);
		Assert.Equal(7, (int?)settings["keepDays"]);
		Assert.Equal(HttpStatusCode.Unauthorized, anonymous.StatusCode);
	}

	[Fact]
	public async Task Public_holidays_come_from_the_holiday_web_api_and_saved_work_free_days_are_kept_when_a_bad_date_is_refused()
	{
		var token = await GetTokenAsync();

		using var savedCountry = await _server.SendAsync(HttpMethod.Post, "ui-api/workFreeDays/saveCountry", token, new { countryCode = "SI", name = "Slovenia" });
		var countries = await ReadAsync<JObject>(await _server.SendAsync(HttpMethod.Get, "ui-api/workFreeDays/countries", token));
		var holidays = await ReadAsync<JToken>(await _server.SendAsync(HttpMethod.Get, "ui-api/workFreeDays/fromapi?country=SI&year=2026", token));
		using var saved = await _server.SendAsync(HttpMethod.Post, "ui-api/workFreeDays/saveWorkFreeDays", token, new { days = new[] { new { date = "2026-12-25T00:00:00", name = "Christmas Day" } } });
		// A day-first date is refused with 400; the read after it must still hold only the day
		// saved just before, so a refused save leaves the earlier list in place.
		using var badDate = await _server.SendAsync(HttpMethod.Post, "ui-api/workFreeDays/saveWorkFreeDays", token, new { days = new[] { new { date = "31.12.2026", name = "New Year's Eve" } } });
		var workFreeDays = await ReadAsync<JObject>(await _server.SendAsync(HttpMethod.Get, "ui-api/workFreeDays", token));

		var dates = holidays.SelectTokens("$..date").Select(a => (string)a!).ToArray();
		Assert.Equal(HttpStatusCode.OK, savedCountry.StatusCode);
		Assert.Contains(countries["countries"]!, a => (string?)a["countryCode"] == "SI");
		Assert.Equal("SI", (string?)countries.SelectToken("selectedCountry.countryCode"));
		Assert.Contains("2026-04-06", dates);
		Assert.Contains("2026-12-25", dates);
		Assert.Equal(HttpStatusCode.OK, saved.StatusCode);
		Assert.Equal(HttpStatusCode.BadRequest, badDate.StatusCode);
		Assert.Equal("2026-12-25", (string?)Assert.Single(workFreeDays["workFreeDays"]!)["date"]);
	}

	[Fact]
	public async Task A_default_role_that_is_no_role_is_not_saved_and_a_real_one_is_given_to_a_new_user()
	{
		// A server of its own, disposed at the end; addadmin runs as a command before the server
		// starts listening.
		await using var server = new ServerProcess();
		await server.RunAsync("addadmin", "-u", "roles@example.com", "-p", "Roles-Pass-123");
		await server.StartAsync();
		var token = await server.GetTokenAsync("roles@example.com", "Roles-Pass-123");

		// Role 99 matches no role; this answer is not checked, and the roles list read next still
		// marks role 4 as default.
		using var unknown = await server.SendAsync(HttpMethod.Post, "ui-api/generalSettings/saveDefaultRole?roleId=99", token);
		var roles = await ReadAsync<JArray>(await server.SendAsync(HttpMethod.Get, "ui-api/users/getRoles", token));
		using var saved = await server.SendAsync(HttpMethod.Post, "ui-api/generalSettings/saveDefaultRole?roleId=1", token);
		// The regex takes the hex secret from the set-password link, which is then used without a
		// token, as a new user without a password would.
		var created = await ReadAsync<JObject>(await server.SendAsync(HttpMethod.Post, "ui-api/users/create?username=newcomer@example.com&name=Newcomer&roleId=1", token));
		var secret = Regex.Match((string)created["setPasswordUrl"]!, "setPassword/([0-9a-f]+)").Groups[1].Value;
		using var password = await server.SendAsync(HttpMethod.Post, $"ui-api/account/setPassword/{secret}", null, new { password = "Newcomer-Pass-1", confirmPassword = "Newcomer-Pass-1", setPasswordType = 0 });
		using var newcomer = await server.SendAsync(HttpMethod.Get, "ui-api/roles/getLoggedUserRoles", await server.GetTokenAsync("newcomer@example.com", "Newcomer-Pass-1"));
		var defaultRole = (await ReadAsync<JObject>(await server.SendAsync(HttpMethod.Get, "ui-api/roles", token)))["roleWithUsers"]!.Single(a => (bool?)a["isDefault"] == true);

		// getRoles names the default role 4 plainly, while the roles listing gives role 1 as
		// Server:;1.
		Assert.Equal("4", (string?)roles.Single(a => (bool?)a["isDefault"] == true)["roleId"]);
		Assert.Equal(HttpStatusCode.OK, saved.StatusCode);
		Assert.Contains("editServerRoles", await newcomer.Content.ReadAsStringAsync());
		Assert.Equal("Server:;1", (string?)defaultRole["roleId"]);
	}

	private Task<string> GetTokenAsync()
	{
		return _server.GetTokenAsync(ServerFixture.AdminName, ServerFixture.AdminPassword);
	}

	/// <summary>
	/// Disposes the response it is given, so callers pass a fresh one and never reuse it. A status
	/// outside 2xx throws before parsing; otherwise the body is parsed as JSON and converted to T,
	/// such as int for a team id.
	/// </summary>
	private static async Task<T> ReadAsync<T>(HttpResponseMessage response)
	{
		using (response)
		{
			response.EnsureSuccessStatusCode();
			return JToken.Parse(await response.Content.ReadAsStringAsync()).ToObject<T>()!;
		}
	}
}

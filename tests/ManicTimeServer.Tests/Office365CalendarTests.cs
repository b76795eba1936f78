/*
 * Covers the Office 365 Calendar plug-in against a Python stub of the sign-in service, started
 * once per test instance because xUnit builds a new instance for each test and disposes it
 * afterwards. StartConfiguredAsync must run first: it starts a server pointed at the stub, stores
 * the administrator token in _token and, by default, saves the client id and secret. ConnectAsync
 * and CountCalendarTimelinesAsync then reuse that token. ConnectAsync follows connect, authorize
 * and callback as a user would. Execute reads or writes the server's SQLite file directly to check
 * what is stored at rest.
 */
using System.Net;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json.Linq;

namespace ManicTimeServer.Tests;

/// <summary>The Office 365 Calendar plug-in against its stand-in (stubs/office365): configuration, users' calendars, and the start-up clean-up of the data it left in users' settings.</summary>
public sealed class Office365CalendarTests : IDisposable
{
	private const string Plugin = "ui-api/plugins/office365calendar/";
	/// <summary>
	/// A free port is chosen for each instance, so each test's stub process listens on its own
	/// port.
	/// </summary>
	private readonly int _office365Port = ServerProcess.GetFreePort();
	private readonly SideProcess _office365;
	/// <summary>
	/// Set by StartConfiguredAsync; any helper called before it would send an empty token.
	/// </summary>
	private string _token = "";

	public Office365CalendarTests()
	{
		// The stub accepts only this client id and secret, which are also the values the tests
		// configure and post.
		_office365 = new SideProcess("python3", ServerFixture.RepositoryPath("stubs", "office365", "office365.py"), "--port", _office365Port.ToString(),
			"--client-id", "calendar-app", "--client-secret", "calendar-secret");
	}

	[Fact]
	public async Task The_saved_client_id_and_secret_are_shown_with_the_redirect_uri_and_the_secret_is_kept_encrypted()
	{
		await using var server = await StartConfiguredAsync();

		using var form = await server.SendAsync(HttpMethod.Get, Plugin + "configuration", _token);

		var fields = JObject.Parse(await form.Content.ReadAsStringAsync())["fields"]!;
		Assert.Equal("calendar-app", (string?)fields[0]!["value"]);
		Assert.Equal("calendar-secret", (string?)fields[1]!["value"]);
		Assert.Contains($"http://localhost:{server.Port}/{Plugin}callback", fields[2]!["labels"]!.Select(a => (string)a!));
		// The query returns only the first global Value row, which must not hold the secret in
		// plain text even though the form shows it decrypted.
		Assert.DoesNotContain("calendar-secret", Execute(server, "SELECT Value FROM AppSettings WHERE ScopeType = 'Global'"));
	}

	[Fact]
	public async Task A_user_connects_a_calendar_timeline_keeping_the_refresh_token_encrypted_and_a_refused_code_or_another_users_sign_in_ends_on_the_error_page()
	{
		// The colleague is a second administrator, used only to open another user's callback.
		await using var server = await StartConfiguredAsync(colleague: "colleague@example.com");
		var colleague = await server.GetTokenAsync("colleague@example.com", "Calendar-Pass-1");

		// The callback for a sign-in started with the administrator's token is opened with the
		// colleague's token, and must end on the error page.
		using var taken = await ConnectAsync(server, callbackToken: colleague);
		using var connected = await ConnectAsync(server);
		using var refused = await ConnectAsync(server, true);
		// A callback with no query at all must also redirect to the error page.
		using var bare = await server.SendAsync(HttpMethod.Get, Plugin + "callback", _token);

		Assert.Equal("/private/administration/myPlugins", connected.Headers.Location!.OriginalString);
		Assert.Equal(1, await CountCalendarTimelinesAsync(server));
		// The refresh token is read from the user-scoped settings JSON under office365Calendar.
		var kept = (string)JObject.Parse(Execute(server, "SELECT Value FROM AppSettings WHERE ScopeType = 'User'"))["office365Calendar"]!["refreshToken"]!;
		// The stored value is sent straight to the stub's token endpoint; a 400 answer shows it is
		// not the plain refresh token the stub issued.
		using var plain = await server.Client.PostAsync($"http://127.0.0.1:{_office365Port}/common/oauth2/v2.0/token", new FormUrlEncodedContent(new Dictionary<string, string>
		{
			["client_id"] = "calendar-app", ["client_secret"] = "calendar-secret", ["grant_type"] = "refresh_token", ["refresh_token"] = kept
		}));
		Assert.Equal(HttpStatusCode.BadRequest, plain.StatusCode);
		Assert.Equal("/private/administration/myPlugins/error/Office365Calendar", refused.Headers.Location!.OriginalString);
		Assert.Equal("/private/administration/myPlugins/error/Office365Calendar", bare.Headers.Location!.OriginalString);
		Assert.Equal("/private/administration/myPlugins/error/Office365Calendar", taken.Headers.Location!.OriginalString);
	}

	[Fact]
	public async Task Testing_the_connection_signs_in_with_the_posted_application_and_saves_nothing()
	{
		await using var server = await StartConfiguredAsync(false);

		using var test = await server.SendAsync(HttpMethod.Post, Plugin + "testconnection", _token, new { clientId = "calendar-app", clientSecret = "calendar-secret" });
		// The test connection answers with an authorize URL, which the test follows the same way
		// ConnectAsync does.
		using var authorized = await server.Client.GetAsync((string)JObject.Parse(await test.Content.ReadAsStringAsync())["url"]!);
		using var callback = await server.SendAsync(HttpMethod.Get, authorized.Headers.Location!.PathAndQuery.TrimStart('/'), _token);
		using var form = await server.SendAsync(HttpMethod.Get, Plugin + "configuration", _token);

		Assert.Equal("/private/administration/myPlugins", callback.Headers.Location!.OriginalString);
		// The first field (the client id) is still null after the test, so testing saved no
		// configuration.
		Assert.Null((string?)JObject.Parse(await form.Content.ReadAsStringAsync())["fields"]![0]!["value"]);
		Assert.Equal(0, await CountCalendarTimelinesAsync(server));
		// group_concat joins the Value of every settings row, so the check covers all scopes at
		// once.
		Assert.DoesNotContain("office365Calendar", Execute(server, "SELECT group_concat(Value) FROM AppSettings"));
	}

	[Fact]
	public async Task Another_client_secret_asks_for_confirmation_and_the_edited_configuration_removes_the_users_calendars()
	{
		await using var server = await StartConfiguredAsync();
		(await ConnectAsync(server)).Dispose();

		// A different secret while a user is connected is not saved directly; the answer asks for
		// confirmation and names a URL to post the same form to.
		using var saved = await server.SendAsync(HttpMethod.Post, Plugin + "configure", _token, new { clientId = "calendar-app", clientSecret = "new-secret" });
		var asked = JObject.Parse(await saved.Content.ReadAsStringAsync());
		var beforeEdit = await CountCalendarTimelinesAsync(server);
		// Posting the form to that URL applies the change, and the connected user's calendar
		// timeline and settings are removed with it.
		using var edited = await server.SendAsync(HttpMethod.Post, (string)asked["url"]!, _token, new { clientId = "calendar-app", clientSecret = "new-secret" });

		Assert.Equal(2, (int)asked["type"]!); // RedirectForm: ask (the message), then post the form to the url
		Assert.NotNull(asked["message"]);
		Assert.Equal(1, beforeEdit);
		Assert.Equal(HttpStatusCode.OK, edited.StatusCode);
		Assert.Equal(0, await CountCalendarTimelinesAsync(server));
		Assert.DoesNotContain("office365Calendar", Execute(server, "SELECT Value FROM AppSettings WHERE ScopeType = 'User'"));
	}

	[Fact]
	public async Task Disconnecting_deletes_the_users_calendar_and_removing_the_plugin_deletes_its_configuration_and_all_data()
	{
		await using var server = await StartConfiguredAsync();
		(await ConnectAsync(server)).Dispose();

		// Disconnect is sent with the administrator's token and removes that user's calendar
		// timeline.
		using var disconnected = await server.SendAsync(HttpMethod.Post, Plugin + "disconnect", _token);
		var afterDisconnect = await CountCalendarTimelinesAsync(server);
		(await ConnectAsync(server)).Dispose();
		using var removed = await server.SendAsync(HttpMethod.Post, Plugin + "remove", _token);

		Assert.Equal(0, afterDisconnect);
		Assert.Equal(0, await CountCalendarTimelinesAsync(server));
		Assert.DoesNotContain("office365Calendar", Execute(server, "SELECT group_concat(Value) FROM AppSettings"));
	}
	[Fact]
	public async Task Without_a_plugin_configuration_its_data_in_user_settings_is_deleted_at_start_and_other_settings_stay()
	{
		await using var server = new ServerProcess();
		await server.RunAsync("addadmin", "-u", "calendar@example.com", "-p", "Calendar-Pass-1");
		// The row is written after addadmin and before StartAsync, so it is already in the
		// database when the server starts with no plug-in configuration.
		Execute(server, "INSERT INTO AppSettings (ScopeType, ScopeId, Value) VALUES ('User', '1', " +
		                "'{\"office365Calendar\":{\"timelineKey\":\"k-gone\",\"refreshToken\":\"x\"},\"tagging\":{\"keyShortcuts\":[{\"key\":\"q\",\"tagCombination\":\"A\"}]}}')");

		await server.StartAsync();
		var token = await server.GetTokenAsync("calendar@example.com", "Calendar-Pass-1");
		using var shortcuts = await server.SendAsync(HttpMethod.Get, "ui-api/personal/tagKeyShortcuts/get", token);

		Assert.DoesNotContain("office365Calendar", Execute(server, "SELECT Value FROM AppSettings WHERE ScopeType = 'User' AND ScopeId = '1'"));
		Assert.Contains("\"tagCombination\":\"A\"", await shortcuts.Content.ReadAsStringAsync());
	}

	/// <summary>
	/// A server pointed at the stand-in, its administrator's token kept, the plug-in configured with the stand-in's application
	/// (unless not asked to); a <paramref name="colleague"/> is a second administrator (archived: one user is active without a licence).
	/// </summary>
	private async Task<ServerProcess> StartConfiguredAsync(bool configure = true, string? colleague = null)
	{
		// Only the authority URL is set in the server configuration; the client id and secret are
		// saved later through the configure endpoint.
		var server = new ServerProcess(new { office365CalendarPlugin = new { authorityUrl = $"http://127.0.0.1:{_office365Port}/common/oauth2/v2.0" } });
		await server.RunAsync("addadmin", "-u", "calendar@example.com", "-p", "Calendar-Pass-1");
		if (colleague != null)
		{
			await server.RunAsync("addadmin", "-u", colleague, "-p", "Calendar-Pass-1");
		}

		await server.StartAsync();
		// The stub is awaited only after the server has started, and before any call that reaches
		// it.
		await SideProcess.WaitForPortAsync(_office365Port);
		_token = await server.GetTokenAsync("calendar@example.com", "Calendar-Pass-1");
		if (!configure)
		{
			return server;
		}

		using var configured = await server.SendAsync(HttpMethod.Post, Plugin + "configure", _token, new { clientId = "calendar-app", clientSecret = "calendar-secret" });
		configured.EnsureSuccessStatusCode();
		return server;
	}

	/// <summary>
	/// The user's way through the sign-in: the connect action, the stand-in's authorize page, and the callback it sends back to
	/// (with its code, or a refused one; opened by the user, or by the holder of <paramref name="callbackToken"/>).
	/// </summary>
	private async Task<HttpResponseMessage> ConnectAsync(ServerProcess server, bool refusedCode = false, string? callbackToken = null)
	{
		using var connect = await server.SendAsync(HttpMethod.Get, Plugin + "connect", _token);
		// The connect answer holds the authorize URL; the Location of the stub's answer is the
		// server callback with its code and other query parameters.
		using var authorized = await server.Client.GetAsync((string)JObject.Parse(await connect.Content.ReadAsStringAsync())["url"]!);
		var callback = authorized.Headers.Location!.PathAndQuery.TrimStart('/');
		// With refusedCode the code parameter's value is replaced by "refused"; otherwise the
		// callback is opened unchanged, with the colleague's token if one is given.
		return await server.SendAsync(HttpMethod.Get, refusedCode ? Regex.Replace(callback, "code=[^&]+", "code=refused") : callback, callbackToken ?? _token);
	}

	private async Task<int> CountCalendarTimelinesAsync(ServerProcess server)
	{
		using var timelines = await server.SendApiAsync(HttpMethod.Get, "api/timelines", _token);
		// Counts occurrences of the plug-in's timeline type text in the raw timelines answer
		// rather than parsing it.
		return Regex.Matches(await timelines.Content.ReadAsStringAsync(), "ManicTime/Office365Calendar").Count;
	}

	public void Dispose()
	{
		_office365.Dispose();
	}

	private static string Execute(ServerProcess server, string sql)
	{
		// Pooling is off, so disposing the connection closes the database file instead of keeping
		// it open in a pool while the server uses it.
		using var connection = new SqliteConnection($"Data Source={Path.Combine(server.Folder, "Data", "ManicTimeServer.db")};Pooling=False");
		connection.Open();
		using var command = connection.CreateCommand();
		command.CommandText = sql;
		// ExecuteScalar gives the first column of the first row; a missing row or a null value
		// becomes an empty string, so DoesNotContain still works.
		return command.ExecuteScalar()?.ToString() ?? "";
	}
}

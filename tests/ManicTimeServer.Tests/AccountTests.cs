/*
 * End-to-end tests of the web UI's account endpoints against a running server process. Most tests
 * share the collection's server and its administrator, so each creates users under its own names.
 * The password-change and mail tests start their own server, seeded with the addadmin command
 * before StartAsync, so their sign-outs and mail settings touch no other test. The helpers create
 * a user as the administrator and set its password with the secret taken from the returned link.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace ManicTimeServer.Tests;

/// <summary>The web UI's account: cookie sign-in, users an administrator creates, their passwords.</summary>
[Collection(ServerCollection.Name)]
public class AccountTests
{
	private readonly ServerProcess _server;

	public AccountTests(ServerFixture fixture)
	{
		_server = fixture.Server;
	}

	[Fact]
	public async Task Cookie_sign_in_gives_the_web_ui_its_user_and_a_wrong_password_is_refused()
	{
		using var browser = _server.CreateBrowser();

		// The wrong attempt comes first, so the anonymous check shows that a refused login leaves
		// no usable cookie. The test relies on the browser client keeping cookies between
		// requests.
		using var wrong = await browser.PostAsJsonAsync("ui-api/account/login", new { username = ServerFixture.AdminName, password = "wrong", rememberMe = false });
		using var anonymous = await browser.GetAsync("ui-api/roles/getLoggedUserRoles");
		using var right = await browser.PostAsJsonAsync("ui-api/account/login", new { username = ServerFixture.AdminName, password = ServerFixture.AdminPassword, rememberMe = false });
		using var signedIn = await browser.GetAsync("ui-api/roles/getLoggedUserRoles");

		Assert.Equal(HttpStatusCode.Unauthorized, wrong.StatusCode);
		Assert.Equal(HttpStatusCode.Unauthorized, anonymous.StatusCode);
		Assert.Equal(HttpStatusCode.OK, right.StatusCode);
		Assert.Contains("editServerRoles", await signedIn.Content.ReadAsStringAsync());
	}

	[Fact]
	public async Task A_created_user_sets_a_password_that_keeps_the_policy_once_and_signs_in()
	{
		var secret = await CreateUserAsync("jane@example.com", "Jane Doe");

		// A password the policy refuses must not use up the secret: the next call with the same
		// secret succeeds.
		using var tooShort = await SetPasswordAsync(secret, "short");
		using var set = await SetPasswordAsync(secret, "Jane-Pass-123");
		// Once the password is set, the same link answers 404, so the secret works only once.
		using var used = await _server.Client.GetAsync($"ui-api/account/setPassword/{secret}");

		Assert.Equal(HttpStatusCode.BadRequest, tooShort.StatusCode);
		Assert.Equal(HttpStatusCode.OK, set.StatusCode);
		Assert.Equal(HttpStatusCode.NotFound, used.StatusCode);
		Assert.False(string.IsNullOrEmpty(await _server.GetTokenAsync("jane@example.com", "Jane-Pass-123")));
	}

	[Fact]
	public async Task A_user_signs_in_with_a_changed_email_written_with_capitals_and_is_found_by_it()
	{
		await SetPasswordAsync(await CreateUserAsync("carol@example.com", "Carol King"), "Carol-Pass-123");
		var token = await _server.GetTokenAsync(ServerFixture.AdminName, ServerFixture.AdminPassword);
		var userId = (int)JObject.Parse(await (await _server.SendAsync(HttpMethod.Get, "ui-api/users/getByUsername?username=carol@example.com", token)).Content.ReadAsStringAsync())["userId"]!;

		// The new address differs from the old one in spelling and case. The lookup and the token
		// request both use the capitalized form and must reach the same user id.
		using var changed = await _server.SendAsync(HttpMethod.Post, $"ui-api/users/changeEmail?userId={userId}&email=Carol.King@Example.com", token);
		using var found = await _server.SendAsync(HttpMethod.Get, "ui-api/users/getByUsername?username=Carol.King@Example.com", token);

		Assert.Equal(HttpStatusCode.OK, changed.StatusCode);
		Assert.Equal(userId, (int)JObject.Parse(await found.Content.ReadAsStringAsync())["userId"]!);
		Assert.False(string.IsNullOrEmpty(await _server.GetTokenAsync("Carol.King@Example.com", "Carol-Pass-123")));
	}

	[Fact]
	public async Task A_changed_password_ends_the_old_cookie_and_the_old_password()
	{
		await using var server = new ServerProcess();
		await server.RunAsync("addadmin", "-u", "changer@example.com", "-p", "Changer-Pass-1");
		await server.StartAsync();
		using var browser = server.CreateBrowser();
		using var otherBrowser = server.CreateBrowser();
		// Two browsers hold separate cookies of the same user, so the test can see the change end
		// one sign-in and keep the other.
		await browser.PostAsJsonAsync("ui-api/account/login", new { username = "changer@example.com", password = "Changer-Pass-1", rememberMe = false });
		await otherBrowser.PostAsJsonAsync("ui-api/account/login", new { username = "changer@example.com", password = "Changer-Pass-1", rememberMe = false });

		using var wrongOld = await browser.PostAsJsonAsync("ui-api/account/changePassword", new { oldPassword = "wrong", password = "Changer-Pass-2", confirmPassword = "Changer-Pass-2" });
		using var changed = await browser.PostAsJsonAsync("ui-api/account/changePassword", new { oldPassword = "Changer-Pass-1", password = "Changer-Pass-2", confirmPassword = "Changer-Pass-2" });
		using var oldCookie = await otherBrowser.GetAsync("ui-api/roles/getLoggedUserRoles");
		using var newCookie = await browser.GetAsync("ui-api/roles/getLoggedUserRoles");
		using var oldPassword = await server.RequestTokenAsync("changer@example.com", "Changer-Pass-1");

		// A wrong old password is reported in the JSON body, not by the status code.
		Assert.False((bool)JObject.Parse(await wrongOld.Content.ReadAsStringAsync())["oldPasswordSuccess"]!);
		Assert.Equal(HttpStatusCode.NoContent, changed.StatusCode);
		// After the change, the other browser's cookie is refused while the browser that made the
		// change stays signed in, and the old password no longer gets a desktop token.
		Assert.Equal(HttpStatusCode.Unauthorized, oldCookie.StatusCode);
		Assert.Equal(HttpStatusCode.OK, newCookie.StatusCode);
		Assert.Equal(HttpStatusCode.BadRequest, oldPassword.StatusCode);
	}

	[Fact]
	public async Task A_forgotten_password_is_reset_from_the_mailed_link()
	{
		var smtpPort = ServerProcess.GetFreePort();
		// aiosmtpd runs as a local SMTP server on a free port and writes each message it receives
		// to its output, which the test reads; -u keeps Python's output unbuffered so lines arrive
		// as they are written.
		using var smtp = new SideProcess("/usr/bin/python3", "-u", "-m", "aiosmtpd", "-n", "-l", $"127.0.0.1:{smtpPort}");
		await using var server = new ServerProcess(new { email = new { hostName = "127.0.0.1", port = smtpPort, fromAddress = "server@example.com" } });
		await server.RunAsync("addadmin", "-u", "forgetful@example.com", "-p", "Forgetful-Pass-1");
		await server.StartAsync();
		// The SMTP server may still be starting, so the test waits for its port before any reset
		// is requested.
		await SideProcess.WaitForPortAsync(smtpPort);

		using var unknown = await server.SendAsync(HttpMethod.Post, "ui-api/account/resetPassword", null, new { email = "nobody@example.com" });
		// The known address is sent in capitals, and the mail must still go to the lower-case
		// address; an unknown address is refused with 401.
		using var reset = await server.SendAsync(HttpMethod.Post, "ui-api/account/resetPassword", null, new { email = "Forgetful@Example.com" });
		// The mail body is quoted-printable. Removing "=" followed by a line break rejoins the
		// wrapped link, and the "=" of its query string stays encoded as "=3D", which the pattern
		// matches.
		var mail = (await smtp.WaitForOutputAsync(a => a.Contains("setPasswordType"))).Replace("=\r\n", "").Replace("=\n", "");
		var secret = Regex.Match(mail, @"setPassword/([0-9a-f]+)\?setPasswordType=3D1").Groups[1].Value;
		// Type 1 here, as in the mailed link; the created-user path in SetPasswordAsync sends 0.
		using var set = await server.SendAsync(HttpMethod.Post, $"ui-api/account/setPassword/{secret}", null, new { password = "Forgetful-Pass-2", confirmPassword = "Forgetful-Pass-2", setPasswordType = 1 });

		Assert.Equal(HttpStatusCode.Unauthorized, unknown.StatusCode);
		Assert.Equal(HttpStatusCode.OK, reset.StatusCode);
		Assert.Contains("To: forgetful@example.com", mail);
		Assert.Equal(HttpStatusCode.OK, set.StatusCode);
		Assert.False(string.IsNullOrEmpty(await server.GetTokenAsync("forgetful@example.com", "Forgetful-Pass-2")));
	}

	/// <summary>
	/// Signs in as the fixture administrator on each call and returns only the hex secret from the
	/// new user's set-password URL.
	/// </summary>
	private async Task<string> CreateUserAsync(string username, string name)
	{
		var token = await _server.GetTokenAsync(ServerFixture.AdminName, ServerFixture.AdminPassword);
		var url = (string)(await _server.CreateUserAsync(token, username, name))["setPasswordUrl"]!;
		return Regex.Match(url, @"setPassword/([0-9a-f]+)").Groups[1].Value;
	}

	private Task<HttpResponseMessage> SetPasswordAsync(string secret, string password)
	{
		// Sent without a token, because the secret alone authorizes it. confirmPassword always
		// matches, so only the policy can refuse the password.
		return _server.SendAsync(HttpMethod.Post, $"ui-api/account/setPassword/{secret}", null, new { password, confirmPassword = password, setPasswordType = 0 });
	}
}

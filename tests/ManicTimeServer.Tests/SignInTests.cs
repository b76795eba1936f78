/*
 * Tests sign-in on the shared fixture's server: the password grant at api/token, the operations
 * listed for the signed-in user, and the addadmin command. The test that adds several
 * administrators uses a server of its own, running each command before the start and checking the
 * results after it. The refusal test runs addadmin with the shared server's settings while that
 * server is running.
 */
using System.Net;
using Newtonsoft.Json.Linq;

namespace ManicTimeServer.Tests;

/// <summary>Users and sign-in: addadmin, the password grant at /api/token, and the signed-in user's operations.</summary>
[Collection(ServerCollection.Name)]
public class SignInTests
{
	private readonly ServerProcess _server;

	public SignInTests(ServerFixture fixture)
	{
		_server = fixture.Server;
	}

	[Fact]
	public async Task Password_grant_gives_a_token_for_the_right_password_only()
	{
		using var right = await _server.RequestTokenAsync(ServerFixture.AdminName, ServerFixture.AdminPassword);
		using var wrong = await _server.RequestTokenAsync(ServerFixture.AdminName, "not-the-password");

		Assert.Equal(HttpStatusCode.OK, right.StatusCode);
		Assert.False(string.IsNullOrEmpty((string?)JObject.Parse(await right.Content.ReadAsStringAsync())["access_token"]));
		// A wrong password is expected to answer 400, not 401.
		Assert.Equal(HttpStatusCode.BadRequest, wrong.StatusCode);
	}

	[Fact]
	public async Task Logged_user_roles_list_the_administrators_operations_and_need_sign_in()
	{
		var token = await _server.GetTokenAsync(ServerFixture.AdminName, ServerFixture.AdminPassword);

		using var signedIn = await _server.SendAsync(HttpMethod.Get, "ui-api/roles/getLoggedUserRoles", token);
		// A null token sends no Authorization header.
		using var anonymous = await _server.SendAsync(HttpMethod.Get, "ui-api/roles/getLoggedUserRoles", null);

		Assert.Equal(HttpStatusCode.OK, signedIn.StatusCode);
		var operations = JArray.Parse(await signedIn.Content.ReadAsStringAsync()).Select(a => (string)a!).ToArray();
		Assert.Contains("editServerRoles", operations);
		Assert.Contains("uiAccess", operations);
		Assert.Equal(HttpStatusCode.Unauthorized, anonymous.StatusCode);
	}

	[Fact]
	public async Task Addadmin_makes_another_administrator_and_finds_an_existing_one()
	{
		await using var server = new ServerProcess();
		await server.RunAsync("addadmin", "-u", "first@example.com", "-p", "First-Pass-123");

		var (secondExit, secondOutput) = await server.RunAsync("addadmin", "-u", "second@example.com", "-p", "Second-Pass-123");
		// Repeating an existing name with another password should report User found. and exit 0
		// without changing that user.
		var (againExit, againOutput) = await server.RunAsync("addadmin", "-u", "first@example.com", "-p", "Other-Pass-123");
		await server.StartAsync();

		Assert.Equal(0, secondExit);
		Assert.Contains("User created.", secondOutput);
		var token = await server.GetTokenAsync("second@example.com", "Second-Pass-123");
		using var roles = await server.SendAsync(HttpMethod.Get, "ui-api/roles/getLoggedUserRoles", token);
		Assert.Contains("editServerRoles", await roles.Content.ReadAsStringAsync());

		Assert.Equal(0, againExit);
		Assert.Contains("User found.", againOutput);
		Assert.DoesNotContain("User created.", againOutput);
		// GetTokenAsync throws on a non-success status, so this line alone shows the first
		// password still works.
		await server.GetTokenAsync("first@example.com", "First-Pass-123");
	}

	[Fact]
	public async Task Addadmin_refuses_a_name_that_is_not_an_email_address()
	{
		// Runs with the shared server's settings file while that server is running.
		var (exitCode, output) = await _server.RunAsync("addadmin", "-u", "not-an-address", "-p", "Some-Pass-123");

		Assert.Equal(1, exitCode);
		Assert.DoesNotContain("User created.", output);
		// No account was made, so the grant fails.
		using var token = await _server.RequestTokenAsync("not-an-address", "Some-Pass-123");
		Assert.Equal(HttpStatusCode.BadRequest, token.StatusCode);
	}
}

/*
 * Runs against the shared server and checks that a made-up licence key is rejected on every path.
 * The check call reports "Invalid", saving the key fails, reading the licence returns no content
 * and the user-count check still answers false.
 */
using System.Net;
using Newtonsoft.Json.Linq;

namespace ManicTimeServer.Tests;

/// <summary>The licence page: no key can be verified here, so every key is refused and the user limit stays as without a licence.</summary>
[Collection(ServerCollection.Name)]
public class LicensingTests
{
	private readonly ServerProcess _server;

	public LicensingTests(ServerFixture fixture)
	{
		_server = fixture.Server;
	}

	[Fact]
	public async Task A_made_up_licence_key_is_refused_and_changes_no_limit()
	{
		var token = await _server.GetTokenAsync(ServerFixture.AdminName, ServerFixture.AdminPassword);

		// Name and key are passed as query parameters, and the error text is read from the JSON
		// errorMessage field.
		using var check = await _server.SendAsync(HttpMethod.Get, "ui-api/license/check?licenseName=Acme%20Ltd&licenseKey=ABCD-1234-EFGH-5678", token);
		using var saved = await _server.SendAsync(HttpMethod.Post, "ui-api/license", token, new { licenseType = "license", licenseName = "Acme Ltd", licenseKey = "ABCD-1234-EFGH-5678" });
		using var license = await _server.SendAsync(HttpMethod.Get, "ui-api/license", token);
		using var belowLimit = await _server.SendAsync(HttpMethod.Get, "ui-api/users/isUserCountBelowLicenseLimit?userId=1", token);

		Assert.Equal("Invalid", (string?)JObject.Parse(await check.Content.ReadAsStringAsync())["errorMessage"]);
		Assert.False(saved.IsSuccessStatusCode);
		// A 204 from the licence read means nothing was stored by the failed save before it.
		Assert.Equal(HttpStatusCode.NoContent, license.StatusCode);
		Assert.Equal("false", await belowLimit.Content.ReadAsStringAsync());
	}
}

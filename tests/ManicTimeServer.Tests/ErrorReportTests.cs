/*
 * Posts a JavaScript error from the web UI as query parameters and checks what the server answers
 * and what it writes to its log file.
 */
using System.Net;
using Newtonsoft.Json.Linq;

namespace ManicTimeServer.Tests;

/// <summary>A JavaScript error the web UI reports: logged, and answered with the report for the maker's error-report service.</summary>
[Collection(ServerCollection.Name)]
public class ErrorReportTests
{
	private readonly ServerProcess _server;

	public ErrorReportTests(ServerFixture fixture)
	{
		_server = fixture.Server;
	}

	[Fact]
	public async Task A_javascript_error_is_logged_and_answered_with_the_error_report_to_send()
	{
		var token = await _server.GetTokenAsync(ServerFixture.AdminName, ServerFixture.AdminPassword);

		using var response = await _server.SendAsync(HttpMethod.Post, "ui-api/errorReport?emailAddress=jane%40example.com&comment=It%20broke&errorDetails=TypeError%3A%20x%20is%20undefined", token);
		var report = JObject.Parse(await response.Content.ReadAsStringAsync());
		var settings = JObject.Parse(await File.ReadAllTextAsync(_server.SettingsFile));

		Assert.Equal(HttpStatusCode.OK, response.StatusCode);
		// The answer's url is the errorReportService URL from the server's own settings file with
		// /save appended.
		Assert.Equal((string?)settings.SelectToken("serviceUrls.errorReportService") + "/save", (string?)report["url"]);
		var content = (string)report["content"]!;
		// The URL-encoded query values arrive decoded inside the report's XML elements.
		Assert.Contains("<Email>jane@example.com</Email>", content);
		Assert.Contains("<Comment>It broke</Comment>", content);
		Assert.Contains("<Message>TypeError: x is undefined</Message>", content);
		Assert.Contains("Javascript error: TypeError: x is undefined", await File.ReadAllTextAsync(Path.Combine(_server.Folder, "Data", "Logs", "ManicTimeServer.log")));
	}
}

/*
 * Checks that a throttling rule refuses the requests it matches and lets others through, on a
 * server of its own whose extra settings are merged into web beside the host. An administrator is
 * added before the start so both requests carry a valid token.
 */
using System.Net;

namespace ManicTimeServer.Tests;

/// <summary>Request throttling by the rules of the <c>web.throttling</c> setting.</summary>
public class ThrottlingTests
{
	[Fact]
	public async Task A_request_over_its_rules_limit_with_no_queue_is_refused_and_others_pass()
	{
		// With maxConcurrency 0 and maxQueueLength 0 no matching request can run or wait, so every
		// GET under /ui-api/roles/ is answered 429.
		await using var server = new ServerProcess(new
		{
			web = new
			{
				throttling = new
				{
					enabled = true,
					minRetryAfter = 3,
					maxRetryAfter = 4,
					rules = new[]
					{
						new { enabled = true, filters = new[] { new { method = "GET", path = "/ui-api/roles/*" } }, maxConcurrency = 0, maxQueueLength = 0 }
					}
				}
			}
		});
		await server.RunAsync("addadmin", "-u", "busy@example.com", "-p", "Busy-Pass-123");
		await server.StartAsync();
		var token = await server.GetTokenAsync("busy@example.com", "Busy-Pass-123");

		using var refused = await server.SendAsync(HttpMethod.Get, "ui-api/roles/getLoggedUserRoles", token);
		using var other = await server.SendAsync(HttpMethod.Get, "ui-api/personal/tagKeyShortcuts/get", token);

		Assert.Equal(HttpStatusCode.TooManyRequests, refused.StatusCode);
		// Retry-After must fall between minRetryAfter 3 and maxRetryAfter 4 seconds.
		Assert.InRange(refused.Headers.RetryAfter!.Delta!.Value.TotalSeconds, 3, 4);
		Assert.Equal(HttpStatusCode.OK, other.StatusCode);
	}
}

using System.Net;

namespace ManicTimeServer.Tests;

/// <summary>Request throttling by the rules of the <c>web.throttling</c> setting.</summary>
public class ThrottlingTests
{
	[Fact]
	public async Task Requests_at_once_over_a_rules_limit_with_no_queue_are_refused()
	{
		await using var server = new ServerProcess(new
		{
			web = new
			{
				throttling = new
				{
					enabled = true,
					minRetryAfter = 1,
					maxRetryAfter = 2,
					rules = new[]
					{
						new { enabled = true, filters = new[] { new { method = "POST", path = "/api/token" } }, maxConcurrency = 1, maxQueueLength = 0 }
					}
				}
			}
		});
		await server.RunAsync("addadmin", "-u", "busy", "-p", "Busy-Pass-123");
		await server.StartAsync();

		var responses = await Task.WhenAll(Enumerable.Range(0, 20).Select(_ => server.RequestTokenAsync("busy", "Busy-Pass-123")));

		Assert.Contains(responses, a => a.StatusCode == HttpStatusCode.OK);
		var refused = responses.Where(a => a.StatusCode == HttpStatusCode.TooManyRequests).ToArray();
		Assert.NotEmpty(refused);
		Assert.All(refused, a => Assert.InRange(a.Headers.RetryAfter!.Delta!.Value.TotalSeconds, 1, 2));
	}
}

using Microsoft.AspNetCore.Http;
using Microsoft.Net.Http.Headers;

namespace Oblatix.ManicTime.Server.CacheHandling;

/// <summary>
/// Makes clients revalidate what the server computes (API answers, the SPA page): a response that sets no Cache-Control
/// of its own gets "no-cache", so an ETag it carries is checked again instead of a stale copy being used.
/// </summary>
public class CacheControlMiddleware
{
	private readonly RequestDelegate _next;

	public CacheControlMiddleware(RequestDelegate next)
	{
		_next = next;
	}

	public Task Invoke(HttpContext context)
	{
		// The check runs in OnStarting, so a Cache-Control set anywhere later, such as the token
		// endpoint's "no-store", wins. "no-cache" only fills the gap.
		context.Response.OnStarting(() =>
		{
			if (!context.Response.Headers.ContainsKey(HeaderNames.CacheControl))
			{
				context.Response.Headers.CacheControl = "no-cache";
			}

			return Task.CompletedTask;
		});

		return _next(context);
	}
}

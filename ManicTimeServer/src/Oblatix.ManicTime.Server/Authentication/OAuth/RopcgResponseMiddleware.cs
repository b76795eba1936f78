using Microsoft.AspNetCore.Http;
using Microsoft.Net.Http.Headers;

namespace Oblatix.ManicTime.Server.Authentication.OAuth;

/// <summary>An API answer of 401 tells the client, in WWW-Authenticate, to come with a bearer token from the token path.</summary>
public class RopcgResponseMiddleware
{
	private readonly RequestDelegate _next;

	public RopcgResponseMiddleware(RequestDelegate next)
	{
		_next = next;
	}

	public Task Invoke(HttpContext context)
	{
		// OnStarting runs after later middleware has set the status. A WWW-Authenticate header
		// that is already there is kept.
		context.Response.OnStarting(() =>
		{
			if (context.Response.StatusCode == StatusCodes.Status401Unauthorized && !context.Response.Headers.ContainsKey(HeaderNames.WWWAuthenticate))
			{
				context.Response.Headers.WWWAuthenticate = "Bearer";
			}

			return Task.CompletedTask;
		});

		return _next(context);
	}
}

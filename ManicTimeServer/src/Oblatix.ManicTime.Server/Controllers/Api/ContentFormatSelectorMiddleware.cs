using Microsoft.AspNetCore.Http;
using Microsoft.Net.Http.Headers;

namespace Oblatix.ManicTime.Server.Controllers.Api;

/// <summary>
/// Selects the response format of a request that sends a ManicTime media type (application/vnd.manictime.vN+json) but
/// names none it accepts: it is answered in the format it sent.
/// </summary>
public class ContentFormatSelectorMiddleware
{
	private readonly RequestDelegate _next;

	public ContentFormatSelectorMiddleware(RequestDelegate next)
	{
		_next = next;
	}

	public Task Invoke(HttpContext context)
	{
		string? selected = SelectMediaType(context.Request);
		if (selected != null)
		{
			// Rewrites Accept so that output formatting answers in the type the client sent.
			context.Request.Headers[HeaderNames.Accept] = selected;
		}

		return _next(context);
	}

	/// <summary>
	/// The media type the request is answered in when it is not the one it accepts, else null. Routing reads it too
	/// (<see cref="ApiVersionAttribute"/>): the action is chosen before this middleware runs.
	/// </summary>
	public static string? SelectMediaType(HttpRequest request)
	{
		string? contentType = request.ContentType;
		if (contentType != null
			&& contentType.StartsWith(ApiHelper.ManicTimeMediaTypePrefix, StringComparison.OrdinalIgnoreCase)
			&& !request.GetTypedHeaders().Accept.Any(a => a.MediaType.StartsWith(ApiHelper.ManicTimeMediaTypePrefix, StringComparison.OrdinalIgnoreCase)))
		{
			// Parameters are dropped, so "application/vnd.manictime.v3+json; charset=utf-8"
			// becomes "application/vnd.manictime.v3+json".
			return contentType.Split(';')[0].Trim();
		}

		return null;
	}
}

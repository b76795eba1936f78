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
		HttpRequest request = context.Request;
		string? contentType = request.ContentType;
		if (contentType != null
			&& contentType.StartsWith(ApiHelper.ManicTimeMediaTypePrefix, StringComparison.OrdinalIgnoreCase)
			&& !request.GetTypedHeaders().Accept.Any(a => a.MediaType.StartsWith(ApiHelper.ManicTimeMediaTypePrefix, StringComparison.OrdinalIgnoreCase)))
		{
			request.Headers[HeaderNames.Accept] = contentType.Split(';')[0].Trim();
		}

		return _next(context);
	}
}

using Microsoft.AspNetCore.Http;

namespace Oblatix.ManicTime.Server.Controllers.Api;

public static class ApiHelper
{
	/// <summary>
	/// Start of the versioned media types, such as application/vnd.manictime.v3+json. It is always
	/// compared ignoring case.
	/// </summary>
	public const string ManicTimeMediaTypePrefix = "application/vnd.manictime.";

	/// <summary>A request of the desktop-client API (under /api).</summary>
	public static bool IsApiRequest(this HttpRequest request)
	{
		// StartsWithSegments matches /api and /api/..., but not /apis.
		return request.Path.StartsWithSegments("/api");
	}

	/// <summary>A request made by the web UI's JavaScript: its API under /ui-api, or any XMLHttpRequest.</summary>
	public static bool IsJavascriptRequest(this HttpRequest request)
	{
		return request.Path.StartsWithSegments("/ui-api")
			|| string.Equals(request.Headers["X-Requested-With"], "XMLHttpRequest", StringComparison.OrdinalIgnoreCase);
	}
}

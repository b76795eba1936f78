using Microsoft.AspNetCore.Http;

namespace Oblatix.ManicTime.Server.Controllers.Api;

public static class ApiHelper
{
	/// <summary>A request of the desktop-client API (/api/...).</summary>
	public static bool IsApiRequest(this HttpRequest request)
	{
		return request.Path.StartsWithSegments("/api");
	}

	/// <summary>A request the web UI's script makes (/ui-api/...).</summary>
	public static bool IsJavascriptRequest(this HttpRequest request)
	{
		return request.Path.StartsWithSegments("/ui-api");
	}
}

using Microsoft.AspNetCore.Http;

namespace Oblatix.ManicTime.Server.Web;

/// <summary>Absolute URLs of the server, as the current request reaches it (scheme, host and path base).</summary>
public class UrlHelper
{
	private readonly IHttpContextAccessor _httpContextAccessor;

	public UrlHelper(IHttpContextAccessor httpContextAccessor)
	{
		_httpContextAccessor = httpContextAccessor;
	}

	/// <summary>The absolute URL of <paramref name="path"/>, a path from the server's root ("/api/timelines").</summary>
	public string GetAbsoluteUrl(string path)
	{
		// Works only during a request. Outside one, HttpContext is null and this throws.
		var request = _httpContextAccessor.HttpContext!.Request;
		return $"{request.Scheme}://{request.Host}{request.PathBase}{path}";
	}
}

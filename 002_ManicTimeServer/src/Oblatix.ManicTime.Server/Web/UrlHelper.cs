using Microsoft.AspNetCore.Http;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Web;

/// <summary>
/// Absolute URLs of the server's own paths: under the address the current request came to (with its virtual directory),
/// or, outside a request, under the server URL from the settings.
/// </summary>
public class UrlHelper
{
	private readonly IHttpContextAccessor _httpContextAccessor;
	private readonly GlobalAppSettings _globalAppSettings;

	public UrlHelper(IHttpContextAccessor httpContextAccessor, GlobalAppSettings globalAppSettings)
	{
		_httpContextAccessor = httpContextAccessor;
		_globalAppSettings = globalAppSettings;
	}

	public string GetAbsoluteUrl(string path)
	{
		var request = _httpContextAccessor.HttpContext?.Request;
		var baseUrl = request != null
			? $"{request.Scheme}://{request.Host}{request.PathBase}"
			: _globalAppSettings.GetSnapshot().GetActualServerUrl();

		return baseUrl.TrimEnd('/') + "/" + path.TrimStart('/');
	}
}

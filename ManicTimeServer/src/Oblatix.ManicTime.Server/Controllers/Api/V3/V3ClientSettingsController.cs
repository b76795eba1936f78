using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Net.Http.Headers;
using Oblatix.ManicTime.Server.ClientSettings;
using Oblatix.ManicTime.Server.Host;

namespace Oblatix.ManicTime.Server.Controllers.Api.V3;

/// <summary>
/// api/clientSettings: the client settings of the caller (global settings merged with the caller's profile) from
/// <see cref="ClientSettingsCache"/>, with their ETag (the one AddClientSettingsEtagMiddleware announces); 304 when unchanged.
/// </summary>
[Route("api/clientSettings")]
[Authorize]
public class V3ClientSettingsController : Controller
{
	private readonly RequestStore _requestStore;
	private readonly ClientSettingsCache _clientSettingsCache;

	public V3ClientSettingsController(RequestStore requestStore, ClientSettingsCache clientSettingsCache)
	{
		_requestStore = requestStore;
		_clientSettingsCache = clientSettingsCache;
	}

	[HttpGet]
	[ApiVersion(3)]
	public IActionResult Get()
	{
		var settings = _clientSettingsCache.Get(_requestStore.User.UserId);
		// Set before the 304 check so the unchanged answer carries the ETag too.
		Response.Headers[HeaderNames.ETag] = settings.Etag;
		if (Request.Headers[HeaderNames.IfNoneMatch].Contains(settings.Etag))
		{
			return StatusCode(StatusCodes.Status304NotModified);
		}

		// The content is already serialized JSON, labelled with the ManicTime type the client
		// accepts, else application/json.
		return Content(settings.Content, Request.GetTypedHeaders().Accept.Select(a => a.MediaType.Value)
			.FirstOrDefault(a => a != null && a.StartsWith(ApiHelper.ManicTimeMediaTypePrefix, StringComparison.OrdinalIgnoreCase)) ?? "application/json");
	}
}

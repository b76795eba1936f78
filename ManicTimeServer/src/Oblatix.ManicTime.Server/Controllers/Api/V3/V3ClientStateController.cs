using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Oblatix.ManicTime.Server.ClientStates;
using Oblatix.ManicTime.Server.Host;
using Oblatix.ManicTime.Server.Resources;

namespace Oblatix.ManicTime.Server.Controllers.Api.V3;

/// <summary>
/// api/clientState: a desktop client tells its live state (its running stopwatch); it is kept for an hour in
/// <see cref="ClientStateContainer"/> under the caller and the environment of the request's headers.
/// </summary>
[Route("api/clientState")]
[Authorize]
public class V3ClientStateController : Controller
{
	private readonly RequestStore _requestStore;
	private readonly ClientStateContainer _clientStateContainer;

	public V3ClientStateController(RequestStore requestStore, ClientStateContainer clientStateContainer)
	{
		_requestStore = requestStore;
		_clientStateContainer = clientStateContainer;
	}

	[HttpPost]
	[ApiVersion(3)]
	public IActionResult Post([FromBody] ClientStateResource? clientState)
	{
		// States are kept per environment, so without these headers there is nothing to store them
		// under.
		if (_requestStore.Environment == null)
		{
			return BadRequest("The environment headers are missing.");
		}

		// A missing body stores a null stopwatch state, which the record reads as none running.
		_clientStateContainer.Set(_requestStore.User.UserId, _requestStore.Environment, clientState?.StopwatchState);
		return NoContent();
	}
}

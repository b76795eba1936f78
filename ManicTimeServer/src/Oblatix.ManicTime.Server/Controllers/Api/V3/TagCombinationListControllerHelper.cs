/*
 * Serves and saves the tag combination list for the V3 API. A read picks the signed-in user's list
 * or, when asked, the server's, and sends the list hash as a quoted ETag, so a client that sends
 * it back gets 304 with no body. A save turns away callers authorized for ModifyNotAllowed with a
 * message, checks the edit right, then returns the list the service stored.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Oblatix.ManicTime.Server.Host;
using Oblatix.ManicTime.Server.Resources.V3;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.TagCombinationLists;

namespace Oblatix.ManicTime.Server.Controllers.Api.V3;

/// <summary>The tag combination list for clients, with its hash as ETag (304 when the client has it).</summary>
public class TagCombinationListControllerHelper
{
	private readonly TagCombinationListService _tagCombinationListService;
	private readonly RequestStore _requestStore;
	private readonly IAuthorizer _authorizer;

	public TagCombinationListControllerHelper(TagCombinationListService tagCombinationListService, RequestStore requestStore, IAuthorizer authorizer)
	{
		_tagCombinationListService = tagCombinationListService;
		_requestStore = requestStore;
		_authorizer = authorizer;
	}

	/// <summary>The signed-in user's list; with <paramref name="getAll"/>, the server's.</summary>
	public async Task<IActionResult> GetTagCombinationListAsync(bool? getAll, HttpContext httpContext, CancellationToken cancellationToken)
	{
		// getAll must be exactly true; false or null gives the caller's own list, looked up by
		// user id and username.
		var (hash, tagCombinations) = getAll == true
			? _tagCombinationListService.GetTagCombinationList()
			: await _tagCombinationListService.GetUserTagCombinationsAsync(_requestStore.User.UserId, _requestStore.User.Username, cancellationToken).ConfigureAwait(false);

		var etag = $"\"{hash}\"";
		// Set before the check, so a 304 answer carries the ETag as well.
		httpContext.Response.Headers.ETag = etag;
		// Matches only an If-None-Match value equal to the quoted hash, compared as a whole
		// string.
		if (httpContext.Request.Headers.IfNoneMatch.Contains(etag))
		{
			return new StatusCodeResult(StatusCodes.Status304NotModified);
		}

		return new ObjectResult(new V3TagCombinationListResource { TagCombinations = tagCombinations });
	}

	/// <summary>Saves the server's list, for users whose roles allow <see cref="Operation.EditTagCombinationLists"/>.</summary>
	public async Task<IActionResult> SetTagCombinationListAsync(V3TagCombinationListResource tagCombinationList)
	{
		// A caller authorized for ModifyNotAllowed gets this message back and nothing is saved.
		if (await _authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed, CancellationToken.None).ConfigureAwait(false))
		{
			return new ObjectResult("Anonymous user. Modify not allowed.");
		}

		await _authorizer.AssertAuthorizationAsync(Operation.EditTagCombinationLists, CancellationToken.None).ConfigureAwait(false);
		// With CancellationToken.None the request cannot cancel the save. The hash is discarded;
		// the reply holds the list as the service returns it.
		var (_, tagCombinations) = await _tagCombinationListService.SetTagCombinationListAsync(tagCombinationList.TagCombinations, CancellationToken.None).ConfigureAwait(false);
		return new ObjectResult(new V3TagCombinationListResource { TagCombinations = tagCombinations });
	}
}

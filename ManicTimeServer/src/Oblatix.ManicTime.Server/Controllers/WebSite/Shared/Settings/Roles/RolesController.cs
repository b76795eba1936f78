/*
 * Serves an authenticated GET that asks the authorizer which operations the current caller may
 * perform and returns each one's string form, passed through ToCamelCase, for the web client.
 */
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.Helpers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Shared.Settings.Roles;

[Route("ui-api/roles")]
public class RolesController : Controller
{
    private readonly IAuthorizer _authorizer;

    public RolesController(IAuthorizer authorizer)
    {
        _authorizer = authorizer;
    }

    [Authorize]
    [HttpGet]
    [Route("getLoggedUserRoles")]
    public async Task<IEnumerable<string>> GetLoggedUserRoles(CancellationToken cancellationToken)
    {
        var authorizedOperations = await _authorizer.GetAuthorizedOperationsAsync(cancellationToken);

        // Only operations the authorizer reports are listed, so an empty result means the caller
        // holds none.
        return authorizedOperations.Select(a => a.ToString().ToCamelCase());
    }
}

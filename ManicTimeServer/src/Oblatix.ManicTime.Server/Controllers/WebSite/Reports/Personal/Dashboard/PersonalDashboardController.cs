/*
 * Serves the signed-in user's personal dashboard for one day over HTTP GET. The controller turns
 * the requested day into a date-only value and passes it, with the current user's id from the
 * request store, to a shared service that builds the view model.
 */
using Oblatix.ManicTime.Server.Controllers.WebSite.Personal.Dashboard;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Personal.Dashboard.ViewModels;
using Oblatix.ManicTime.Server.Host;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Helpers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Personal.Dashboard;

[Route("ui-api/personal/dashboard")]
public class PersonalDashboardController : Controller
{
    private readonly RequestStore _requestStore;
    
    private readonly PersonalDashboardControllerService _personalDashboardControllerService;

    public PersonalDashboardController(
        RequestStore requestStore, 
        PersonalDashboardControllerService personalDashboardControllerService)
    {
        _requestStore = requestStore;
        _personalDashboardControllerService = personalDashboardControllerService;
    }

    [Authorize]
    [HttpGet]
    public async Task<PersonalDashboardViewModel> GetPersonalDashboard(string dayDate, CancellationToken cancellationToken)
    {
        // The user id comes from the request store, not from the query, so the query string cannot
        // choose whose dashboard is built. dayDate is parsed with ToDate and then cut down to a
        // date-only value before the service call.
        return await _personalDashboardControllerService
            .GetPersonalDashboardAsync(dayDate.ToDate().ToDateOnly(), _requestStore.User.UserId, cancellationToken)
            .ConfigureAwait(false);
    }
}

/*
 * Returns every leave type to any authenticated web UI caller. The types are loaded from
 * LeaveTypeDatabase and wrapped in LeaveTypesViewModel.
 */
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Shared.Leave;

[Route("ui-api/leaveType")]
[Authorize]
public class SharedLeaveTypeController : Controller
{
    private readonly LeaveTypeDatabase _leaveTypeDatabase;

    public SharedLeaveTypeController(LeaveTypeDatabase leaveTypeDatabase)
    {
        _leaveTypeDatabase = leaveTypeDatabase;
    }

    [HttpGet]
    [Route("all")]
    public async Task<LeaveTypesViewModel> GetAll(CancellationToken cancellationToken)
    {
        var leaveTypes =
            await _leaveTypeDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
        // The whole collection is handed to the view model as loaded, with no filtering or paging
        // here.
        return new LeaveTypesViewModel(leaveTypes);
    }
}

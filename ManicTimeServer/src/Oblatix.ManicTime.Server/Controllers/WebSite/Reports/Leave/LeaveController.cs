/*
 * Serves the leave pages of the web UI: read endpoints return one leave, a user's leaves for a
 * year, chart data and a legend, and write endpoints edit, create or delete a leave. Reads are
 * handed to LeaveControllerService, and writes go through LeaveService. Per-user endpoints take
 * the user id from RequestStore rather than from the query. Both write endpoints first check the
 * ModifyNotAllowed operation with IAuthorizer.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Host;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.Security;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Leave;

[Authorize]
[Route("ui-api/leave")]
public class LeaveController : Controller
{
    private readonly RequestStore _requestStore;
    private readonly LeaveService _leaveService;
    private readonly LeaveControllerService _leaveControllerService;
    private readonly IAuthorizer _authorizer;

    public LeaveController(
        RequestStore requestStore,
        LeaveService leaveService,
        LeaveControllerService leaveControllerService,
        IAuthorizer authorizer)
    {
        _requestStore = requestStore;
        _leaveService = leaveService;
        _leaveControllerService = leaveControllerService;
        _authorizer = authorizer;
    }

    [HttpGet]
    [Route("")]
    public Task<Models.LeaveWithUserAndDateTime> Get(int id, CancellationToken cancellationToken)
    {
        return _leaveControllerService.GetWithUserAsync(id, cancellationToken);
    }

    [HttpPost]
    [Route("edit")]
    public async Task<bool> Edit(int? id, string? from, string? to, int typeId, CancellationToken cancellationToken)
    {
        // When the caller is authorized for ModifyNotAllowed, the request returns true without
        // parsing or saving anything.
        if (await _authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed, cancellationToken))
            return true;

        // Both dates must be month-day-year with dashes under the invariant culture; a null or
        // differently shaped value throws before any lookup or save.
        var fromDate = DateOnly.ParseExact(from, "M-d-yyyy", System.Globalization.CultureInfo.InvariantCulture);
        var toDate = DateOnly.ParseExact(to, "M-d-yyyy", System.Globalization.CultureInfo.InvariantCulture);

        LeaveOfAbsence.Leave leave;
        if (id.HasValue)
        {
            var existingLeave = await _leaveService.GetAsync(id.Value, cancellationToken).ConfigureAwait(false);
            // The with expression copies the stored leave, so its other fields carry over and only
            // the range and type change.
            leave = existingLeave with
            {
                From = fromDate,
                To = toDate,
                LeaveTypeId = typeId,
            };
        }
        else
        {
            // A new leave belongs to the user of the current request.
            leave = LeaveOfAbsence.Leave.CreateNew(_requestStore.User.UserId, typeId, fromDate, toDate);
        }

        // CancellationToken.None lets the save run to completion even if the request is aborted;
        // the result is whatever TrySaveAsync reports.
        return await _leaveService.TrySaveAsync(leave, CancellationToken.None).ConfigureAwait(false);
    }

    [HttpGet]
    [Route("currentUserAll")]
    public Task<Models.LeaveWithUserAndDateTime[]> GetAllForCurrentUser(int year, CancellationToken cancellationToken)
    {
        // The year is combined with the current request's user, so no user id is read from the
        // query.
        return _leaveControllerService.GetLeavesForYearForCurrentUserAsync(year, _requestStore.User.UserId, cancellationToken);
    }

    [HttpPost]
    [Route("delete")]
    public async Task Delete(int id)
    {
        // Same gate as Edit, but it returns silently without deleting.
        if (await _authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed, CancellationToken.None))
            return;

        await _leaveService.DeleteAsync(id, CancellationToken.None);
    }

    [HttpGet]
    [Route("userChartData")]
    public Task<Models.LeaveChartViewModel> GetUserChartData(int year, CancellationToken cancellationToken)
    {
        return _leaveControllerService.GetUserChartDataAsync(year, _requestStore.User.UserId, cancellationToken);
    }

    [HttpGet]
    [Route("leaveLegendForUsers")]
    public Task<Models.AttendanceLegend> GetLeaveLegendForUser(int year)
    {
        return _leaveControllerService.CreatePersonalLeaveLegendDataAsync(year, _requestStore.User.UserId);
    }
}

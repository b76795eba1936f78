/*
 * Serves a calendar of leaves of absence and work-free days, and lets users create, edit and
 * delete leaves and keep a shared list of pinned users. Get loads all leaves and work-free days,
 * filters them to the requested range in memory, lists users in pinned order, and builds per-day
 * info through a range service. Edit, Delete and both pinning actions first check the
 * ModifyNotAllowed operation and return early with no change when it is granted. Pinned items live
 * in global app settings: they are read from a snapshot and written through an updater that takes
 * effect only once committed.
 */
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Calendar.Models;
using Oblatix.ManicTime.Server.Host;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.WorkFreeDays;
using Oblatix.ManicTime.Server.WorkFreeDays.Models;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Calendar
{
  [Authorize]
  [Route("ui-api/calendar")]
  public class CalendarController(
      LeaveService leaveService,
      LeaveTypeDatabase leaveTypeDatabase,
      IUserDatabase userDatabase,
      RequestStore requestStore,
      IAuthorizer authorizer,
      GlobalAppSettings globalAppSettings,
      RangeServiceProvider rangeServiceProvider,
      IMultitenancySettings multitenancySettings,
      WorkFreeDaysService workFreeDaysService) : Controller
  {
    private readonly LeaveService _leaveService = leaveService;
    private readonly LeaveTypeDatabase _leaveTypeDatabase = leaveTypeDatabase;
    private readonly IUserDatabase _userDatabase = userDatabase;
    private readonly RequestStore _requestStore = requestStore;
    private readonly IAuthorizer _authorizer = authorizer;
    private readonly GlobalAppSettings _globalAppSettings = globalAppSettings;
    private readonly RangeServiceProvider _rangeServiceProvider = rangeServiceProvider;
    private readonly WorkFreeDaysService _workFreeDaysService = workFreeDaysService;
    private IMultitenancySettings _multitenancySettings = multitenancySettings;

    [HttpGet, Route("")]
    public async Task<CalendarViewModel> Get(string from, string to, CancellationToken cancellationToken)
    {
      var fromDateOnly = from.ToDate().ToDateOnly();
      var toDateOnly = to.ToDate().ToDateOnly();

      var pinnedItems = _globalAppSettings.GetSnapshot()
        .GetPinnedItems();

      var allLeaves = await _leaveService.GetAllAsync(cancellationToken)
        .ConfigureAwait(false);

      // Keeps leaves that overlap the requested range, inclusive at both ends: a leave from the
      // 1st to the 10th overlaps a range from the 10th to the 20th.
      var leaves = allLeaves
        .Where(a => a.To >= fromDateOnly && a.From <= toDateOnly)
        .ToArray();

      var userIdsWithLeave = leaves
        .Select(a => a.UserId)
        .ToHashSet();

      // With multitenancy enabled, only the requesting user is listed, even when leaves of other
      // users fall in the range.
      ServerUser[] users =
        _multitenancySettings.Enabled ? [_requestStore.User]
        : await _userDatabase.GetAllUsersAsync(cancellationToken)
        .ConfigureAwait(false);

      // A user's position is their index in the pinned list, so pinned [7, 3] gives user 7
      // position 0 and user 3 position 1. Both values are null when nothing has been pinned.
      var positionByUserId = pinnedItems?.Select((a, index) => (a.UserId, Position: index)).ToDictionary(a => a.UserId, a => (int?)a.Position);
      var pinnedUserIds = pinnedItems?.Select(a => a.UserId);

      // Archived users are kept only if they are pinned or have a leave in range.
      // OrderByDescending on the bool puts archived users first. Unpinned users get int.MaxValue,
      // so they sort after pinned ones and then by display name.
      var calendarUsers = users
        .Select(a => (User: a, Position: positionByUserId?.GetValueOrDefault(a.UserId), Archived: a.ActiveStatus == ActiveStatus.NotActive))
        .Where(a => !a.Archived || a.Position is not null || userIdsWithLeave.Contains(a.User.UserId))
        .OrderByDescending(a => a.Archived)
        .ThenBy(a => a.Position ?? int.MaxValue)
        .ThenBy(a => a.User.DisplayName)
        .Select(a => new CalendarUserViewModel(a.User.UserId, a.User.DisplayName, a.User.Username, pinnedUserIds?.Contains(a.User.UserId) ?? false))
        .ToArray();

      var calendarLeaves = new List<CalendarLeaveViewModel>();

      // Looks up the leave type separately for each leave, so this makes one database call per
      // leave in range.
      foreach (var leave in leaves)
      {
        var type = await _leaveTypeDatabase.GetAsync(leave.LeaveTypeId, cancellationToken)
          .ConfigureAwait(false);

        calendarLeaves.Add(new CalendarLeaveViewModel(leave.Id, leave.UserId, type, leave.From.ToDateTime(), leave.To.ToDateTime()));
      }

      var rangeService = await _rangeServiceProvider.CreateAsync(cancellationToken)
        .ConfigureAwait(false);

      var allWorkFreeDays = await _workFreeDaysService.GetAsync(cancellationToken)
        .ConfigureAwait(false);

      // Same inclusive date filter as for leaves. The from and to strings are parsed again here.
      var workFreeDays = allWorkFreeDays
        .Where(a => a.Date >= from.ToDate().ToDateOnly() && a.Date <= to.ToDate().ToDateOnly())
        .ToArray();

      return new CalendarViewModel(calendarLeaves.ToArray(), calendarUsers, CreateWithFromAndTo(rangeService, workFreeDays, from.ToDate(), to.ToDate()));
    }

    [HttpPost, Route("edit")]
    public async Task<bool> Edit(int? id, string from, string to, int typeId, int userId, CancellationToken cancellationToken)
    {
      // When ModifyNotAllowed is granted, the method returns true without saving, so the caller
      // sees success.
      var modifyNotAllowed = await _authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed, CancellationToken.None);

      if (modifyNotAllowed) return true;

      // This check uses the requested user id. Editing your own leave needs no EditLeave
      // permission.
      if (userId != _requestStore.User.UserId) await _authorizer.AssertAuthorizationAsync(Operation.EditLeave, cancellationToken)
          .ConfigureAwait(false);


      var fromDate = from.ToDate().ToDateOnly();
      var toDate = to.ToDate().ToDateOnly();

      Oblatix.ManicTime.Server.LeaveOfAbsence.Leave leave;

      if (id.HasValue)
      {
        leave = await _leaveService.GetAsync(id.Value, cancellationToken)
          .ConfigureAwait(false);

        // A second check runs against the stored leave's owner. An id can point at another user's
        // leave even when userId is the caller's own id. The check runs before the null return.
        if (leave != null && leave.UserId != _requestStore.User.UserId) await _authorizer.AssertAuthorizationAsync(Operation.EditLeave, cancellationToken)
            .ConfigureAwait(false);

        if (leave == null) return false;

        // The with-expression keeps the stored leave's id and UserId, so the userId argument is
        // ignored for existing leaves.
        leave = leave with { From = fromDate, To = toDate, LeaveTypeId = typeId };
      }
      else
      {
        leave = Oblatix.ManicTime.Server.LeaveOfAbsence.Leave.CreateNew(userId, typeId, fromDate, toDate);
      }

      // Saving with CancellationToken.None means a cancelled request does not stop a save that has
      // already been reached. The result reports whether the save succeeded.
      return await _leaveService.TrySaveAsync(leave, CancellationToken.None)
        .ConfigureAwait(false);
    }

    [HttpPost, Route("delete")]
    public async Task Delete(int id, CancellationToken cancellationToken)
    {
      var modifyNotAllowed = await _authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed, CancellationToken.None);

      if (modifyNotAllowed) return;

      var leave = await _leaveService.GetAsync(id, cancellationToken)
        .ConfigureAwait(false);

      // Other users' leaves need EditLeave permission. If no leave has this id, no check runs and
      // DeleteAsync is still called.
      if (leave != null && leave.UserId != _requestStore.User.UserId) await _authorizer.AssertAuthorizationAsync(Operation.EditLeave, cancellationToken)
          .ConfigureAwait(false);

      await _leaveService.DeleteAsync(id, cancellationToken)
        .ConfigureAwait(false);
    }

    [HttpPost, Route("addOrRemovePinnedItem")]
    public async Task AddOrRemovePinnedItem(int itemId, CancellationToken cancellationToken)
    {
      var modifyNotAllowed = await _authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed, CancellationToken.None);

      if (modifyNotAllowed) return;

      // The current list is read from a snapshot before the updater is obtained. The new list is
      // built from that snapshot.
      var pinnedItems = _globalAppSettings.GetSnapshot()
        .GetPinnedItems();

      using var updater = await _globalAppSettings.GetUpdaterAsync(cancellationToken)
        .ConfigureAwait(false);

      // Toggles the pin. With pinned [3, 5], itemId 5 gives [3] and itemId 8 gives [3, 5, 8].
      // Removal drops every entry with that id.
      if (pinnedItems == null) updater.SetPinnedItems([new PinnedItem(itemId)]);
      else updater.SetPinnedItems(
        pinnedItems.Select(a => a.UserId).Contains(itemId) ? pinnedItems.Where(a => a.UserId != itemId).ToArray() :
        pinnedItems.Append(new PinnedItem(itemId)).ToArray()
        );

      await updater.CommitAsync(cancellationToken);
    }

    [HttpPost, Route("reorderPinnedItems")]
    public async Task ReorderPinnedItems(string itemIds, CancellationToken cancellationToken)
    {
      var modifyNotAllowed = await _authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed, CancellationToken.None);

      if (modifyNotAllowed) return;

      // Expects comma-separated integers. int.Parse throws on any other token. "4,2,9" replaces
      // the whole pinned list with 4, 2, 9 in that order.
      var newIdOrder = itemIds.Split(",")
        .Select(int.Parse)
        .ToArray();

      using var updater = await _globalAppSettings.GetUpdaterAsync(cancellationToken)
        .ConfigureAwait(false);

      updater.SetPinnedItems(newIdOrder.Select(a => new PinnedItem(a)).ToArray());

      // Nothing is stored until CommitAsync runs. Disposing the updater without committing leaves
      // the settings unchanged.
      await updater.CommitAsync(cancellationToken);
    }


    private static CalendarDateInfo[] CreateWithFromAndTo(RangeService rangeService, WorkFreeDay[] workFreeDays, Date from, Date to)
    {
      // Builds one entry per day in the range; tillToday: false keeps days after today. Each day
      // carries its matching work-free day, or null if none, plus a weekend flag.
      var days = rangeService.GetAllDays(from, to, tillToday: false);
      return days
        .Select(a => new CalendarDateInfo(a, workFreeDays.FirstOrDefault(c => c.Date == DateOnly.FromDateTime(a)), IsWeekend: rangeService.IsWeekend(a)))
        .ToArray();
    }
  }
}

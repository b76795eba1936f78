/*
 * Builds leave report data by joining stored leave records with their users and leave types. The
 * data is shaped into per-user or per-team groups, legends, yearly charts and per-date lists.
 * Several public methods first turn a team id or a user-id selection into a LeaveQuery through
 * CreateLeaveQueryAsync, then load joined records through GetWithUserAndTypeAsync. They then build
 * a fresh range service from the provider to count weekend, work-free and work days. The class
 * keeps no mutable state beyond its injected services. A year argument of 0 stands for the current
 * UTC year.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Attendance;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Leave.Models;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.WorkFreeDays;
using Oblatix.ManicTime.Server.WorkFreeDays.Models;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;

#endregion

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Leave;

public class LeaveControllerService(
    TeamDatabase teamDatabase,
    RangeServiceProvider rangeServiceProvider,
    LeaveService leaveService,
    IUserDatabase userDatabase,
    LeaveTypeDatabase leaveTypeDatabase,
    WorkFreeDaysService workFreeDaysService)
{
    private readonly RangeServiceProvider _rangeServiceProvider = rangeServiceProvider;

    private readonly TeamDatabase _teamDatabase = teamDatabase;

    private readonly LeaveService _leaveService = leaveService;

    private readonly IUserDatabase _userDatabase = userDatabase;

    private readonly LeaveTypeDatabase _leaveTypeDatabase = leaveTypeDatabase;

    private readonly WorkFreeDaysService _workFreeDaysService = workFreeDaysService;

    /// <summary>
    /// Loads one leave by id and then its user and leave type with separate calls; user.First()
    /// throws if the user lookup for leave.UserId comes back empty.
    /// </summary>
    public async Task<LeaveWithUserAndDateTime> GetWithUserAsync(int id, CancellationToken cancellationToken)
    {
        var leave = await _leaveService.GetAsync(id, cancellationToken).ConfigureAwait(false);
        var user = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds([leave.UserId]), cancellationToken).ConfigureAwait(false);
        var type = await _leaveTypeDatabase.GetAsync(leave.LeaveTypeId, cancellationToken).ConfigureAwait(false);

        return new LeaveWithUserAndDateTime(
            leave.Id,
            user.First(),
            type,
            leave.From.ToDateTime(),
            leave.To.ToDateTime());
    }

    /// <summary>
    /// Returns null when the leave service returns null. Users and leave types are each loaded in
    /// one call up front and matched in memory. Single throws if a leave points to a user outside
    /// the loaded set, or to a type id that is missing or duplicated.
    /// </summary>
    public async Task<LeaveWithUserAndDateTime[]?> GetWithUserAndTypeAsync(LeaveQuery query, CancellationToken cancellationToken)
    {
        // A null or empty UserIds list loads every user, so leaves for any user in the query can
        // still be matched.
        ServerUser[] users = query.UserIds?.Any() == true
                ? await _userDatabase.GetUsersAsync(cancellationToken, query.UserIds).ConfigureAwait(false)
                : await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false);

        var leaveTypes = await _leaveTypeDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);

        LeaveOfAbsence.Leave[]? leaves = await _leaveService.GetAsync(query, cancellationToken).ConfigureAwait(false);

        return leaves?.Select(leave =>
        {
            return new LeaveWithUserAndDateTime(
                leave.Id,
                users.Single(c => c.UserId == leave.UserId),
                leaveTypes.Single(d => d.Id == leave.LeaveTypeId),
                leave.From.ToDateTime(),
                leave.To.ToDateTime());
        }).ToArray();
    }

    /// <summary>
    /// Builds attendance rows grouped per user, or per team when groupByUnit is Team, over the
    /// from..to range.
    /// </summary>
    public async Task<LeaveByGroup[]> CreateDataForAttendanceDetailsAsync(
        int? teamId,
        string[]? userIds,
        int currentUserId,
        DateOnly from,
        DateOnly to,
        GroupByUnit groupByUnit)
    {
        var leaveQuery = await CreateLeaveQueryAsync(teamId, userIds, currentUserId, from, to, groupByUnit).ConfigureAwait(false);
        LeaveWithUserAndDateTime[]? leaves = await GetWithUserAndTypeAsync(leaveQuery, CancellationToken.None).ConfigureAwait(false);

        // Every leave of one user refers to the same element of the users array from
        // GetWithUserAndTypeAsync, so grouping by User collects all of that user's leaves
        // together.
        var leavesGroupedByUser = leaves.GroupBy(a => a.User).ToArray();

        var rangeService = await _rangeServiceProvider.CreateAsync(CancellationToken.None).ConfigureAwait(false);

        // Per-user groups whose LeaveWorkDays come out empty are dropped, for example a user whose
        // only leave falls on a weekend inside the range.
        var data = leavesGroupedByUser
            .Select(a =>
                LeaveByGroup.CreateFromResult(
                    a.ToArray(),
                    a.Key.UserId.ToString(),
                    a.Key.Username,
                    a.Key.DisplayName,
                    rangeService,
                    from.ToDate(),
                    to.ToDate()))
            .Where(a => a.LeaveWorkDays.Length > 0)
            .ToArray();

        // In Team mode the per-user result is discarded and one group is built for every team.
        // Teams with no leave stay in the result, because no filter is applied here.
        if (groupByUnit == GroupByUnit.Team)
        {
            var allTeams = await _teamDatabase.GetAllAsync(CancellationToken.None).ConfigureAwait(false);

            var leavesByTeam = new List<LeaveByGroup>();

            foreach (var team in allTeams)
            {
                // A user who belongs to two teams contributes the same leaves to both team groups.
                var leaveWithUserAndTypes = leavesGroupedByUser.Where(a => team.Members.Any(c => c.UserId == a.Key.UserId)).SelectMany(a => a)
                    .ToArray();

                leavesByTeam.Add(LeaveByGroup.CreateFromResult(
                    leaveWithUserAndTypes,
                    team.TeamId.ToString(),
                    team.Name,
                    team.Name,
                    rangeService,
                    from.ToDate(),
                    to.ToDate()));
            }

            return leavesByTeam.ToArray();
        }

        return data;
    }

    /// <summary>
    /// Builds the legend for one user and one calendar year, from January 1 to December 31.
    /// </summary>
    public async Task<AttendanceLegend> CreatePersonalLeaveLegendDataAsync(int year, int userId)
    {
        var from = new DateOnly(year == 0 ? DateTime.UtcNow.Year : year, 1, 1);
        var to = new DateOnly(year == 0 ? DateTime.UtcNow.Year : year, 12, 31);

        var legend = new AttendanceLegend();

        LeaveWithUserAndDateTime[]? leaves = await GetWithUserAndTypeAsync(new LeaveQuery([userId], from, to), CancellationToken.None).ConfigureAwait(false);
        var rangeService = await _rangeServiceProvider.CreateAsync(CancellationToken.None).ConfigureAwait(false);

        legend.WeekendsCount = rangeService.GetWeekendDays(from.ToDate(), to.ToDate()).Length;
        legend.WorkFreeDaysCount = rangeService.GetWorkFreeDays(from.ToDate(), to.ToDate(), true).Length;

        // For each leave type, the work days of each leave are counted over the leave's own
        // From..To dates, not clipped to the year, and then summed. For example, a Mon–Fri leave
        // and a Mon–Tue leave of the same type with no work-free days give 5 + 2 = 7.
        legend.Types = leaves.GroupBy(a => a.LeaveType)
            .Select(a => new LeaveByTypeTotalWorkDays(a.Key,
                a.Sum(c => rangeService.GetWorkDays(c.From.ToDate(), c.To.ToDate()).Length)))
            .ToArray();

        return legend;
    }

    /// <summary>
    /// DateOnly.MinValue..MaxValue leaves the date range unbounded, so the result holds every leave
    /// of the selected users.
    /// </summary>
    public async Task<LeaveWithUserAndDateTime[]> GetForUsersAsync(
        int? teamId,
        string[]? userIds,
        int currentUserId,
        GroupByUnit groupByUnit,
        CancellationToken cancellationToken)
    {
        var leaveQuery = await CreateLeaveQueryAsync(teamId, userIds, currentUserId, DateOnly.MinValue, DateOnly.MaxValue, groupByUnit)
            .ConfigureAwait(false);

        return await GetWithUserAndTypeAsync(leaveQuery, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Resolves the selection in this order. A team id wins and yields its members. A single "0"
    /// means the current user. Other ids are parsed as integers. An empty array means everyone. A
    /// null userIds with no team yields an empty id list.
    /// </summary>
    private async Task<LeaveQuery> CreateLeaveQueryAsync(
        int? teamId,
        string[]? userIds,
        int currentUserId,
        DateOnly from,
        DateOnly to,
        GroupByUnit groupByUnit)
    {
        int[] userIdsArray = Array.Empty<int>();

        if (teamId.HasValue)
        {
            var team = await _teamDatabase.GetAsync(teamId.Value, CancellationToken.None).ConfigureAwait(false);
            userIdsArray = team.Members.Select(a => a.UserId).ToArray();
        }
        else if (userIds is
                 {
                     Length: 1
                 }
                 and [
                     "0"
                 ])
        {
            userIdsArray = [currentUserId];
        }
        else if (userIds?.Length > 0)
        {
            // An entry like "12;abc" keeps only the part before the first ';', giving 12;
            // int.Parse throws on anything that is not numeric.
            userIdsArray = userIds.Select(a => a.Contains(";") ? int.Parse(a.Split(";").First()) : int.Parse(a)).ToArray();
        }
        else if (userIds?.Length == 0)
        {
            // With an empty selection, Team mode takes only users who belong to some team, while
            // other modes take all users.
            if (groupByUnit == GroupByUnit.Team)
            {
                var teams = await _teamDatabase.GetAllAsync(CancellationToken.None).ConfigureAwait(false);
                // Distinct is needed because one user can be a member of several teams.
                userIdsArray = teams.SelectMany(a => a.Members).Select(a => a.UserId).Distinct().ToArray();
            }
            else
            {
                var users = await _userDatabase.GetAllUsersAsync(CancellationToken.None).ConfigureAwait(false);
                userIdsArray = users.Select(a => a.UserId).ToArray();
            }
        }

        return new LeaveQuery(userIdsArray, from, to);
    }

    /// <summary>
    /// Sums per-day counts over the supplied attendance items, one item per day.
    /// </summary>
    public AttendanceLegend CreateAttendanceLegendData(AttendanceDetailsViewModelItem[] attendanceDetailsViewModelItems)
    {
        var legend = new AttendanceLegend();
        foreach (var attendanceDetailsViewModelItem in attendanceDetailsViewModelItems)
        {
            // Absence counts only on days that are neither weekend nor work-free, while active
            // users are counted on every day.
            legend.AbsentDaysCount += attendanceDetailsViewModelItem.Users.Count(a =>
                a?.AttendanceStatus == AttendanceStatus.Absent && !attendanceDetailsViewModelItem.IsWeekend &&
                attendanceDetailsViewModelItem.WorkFreeDay == null);
            legend.ActiveDaysCount += attendanceDetailsViewModelItem.Users.Count(a => a?.AttendanceStatus == AttendanceStatus.Active);
            // Each item adds at most one weekend and one work-free day. Seven items with two
            // weekends and one holiday give WeekendsCount 2 and WorkFreeDaysCount 1.
            legend.WeekendsCount = attendanceDetailsViewModelItem.IsWeekend ? legend.WeekendsCount + 1 : legend.WeekendsCount;
            legend.WorkFreeDaysCount = attendanceDetailsViewModelItem.WorkFreeDay != null ? legend.WorkFreeDaysCount + 1 : legend.WorkFreeDaysCount;
        }

        // Leave entries are taken only from regular working days, which matches the absence rule
        // above.
        var leaveTypes =
            attendanceDetailsViewModelItems
                .Where(a => a.LeaveTypesWithUsers != null && !a.IsWeekend && a.WorkFreeDay == null)
                .SelectMany(a => a.LeaveTypesWithUsers)
                .ToArray();

        if (leaveTypes.Any())
        {
            IEnumerable<IGrouping<LeaveOfAbsence.LeaveType, LeaveTypeWithUsernames>>? leaveTypesList =
                leaveTypes.GroupBy(a => a?.Type);

            // Types stays unset when no working day carries leave.
            legend.Types = CreateTypes(leaveTypesList);
        }

        return legend;
    }

    /// <summary>
    /// The total for each type is the number of usernames summed across its entries, which gives
    /// person-days. A type seen on two days with 3 and 1 users totals 4.
    /// </summary>
    private LeaveByTypeTotalWorkDays[] CreateTypes(IEnumerable<IGrouping<LeaveOfAbsence.LeaveType, LeaveTypeWithUsernames>> leaveTypesByType)
    {
        return leaveTypesByType.Select(d => new
            {
                days = d, type = d.First()
            })
            .Select(e => new LeaveByTypeTotalWorkDays(e.type.Type, e.days.Sum(c => c.Usernames.Length)))
            .ToArray();
    }

    /// <summary>
    /// Picks the group for the current view. Team mode with a single user takes the first group,
    /// and Team mode with several users merges all LeaveWorkDays into one unnamed group. Other
    /// modes match GroupId, trimming "id;rest" to id; SingleOrDefault throws if two groups share
    /// that id.
    /// </summary>
    public LeaveByGroup? GetLeavesByGroup(LeaveByGroup[] leavesByGroups, bool isSingleUser, GroupByUnit groupByUnit, string groupId)
    {
        if (groupByUnit == GroupByUnit.Team && isSingleUser)
        {
            return leavesByGroups.FirstOrDefault();
        }

        if (groupByUnit == GroupByUnit.Team && !isSingleUser)
        {
            return new LeaveByGroup
            {
                LeaveWorkDays = leavesByGroups.SelectMany(a => a.LeaveWorkDays).ToArray()
            };
        }

        return leavesByGroups.SingleOrDefault(a => a.GroupId == (groupId.Contains(';') ? groupId.Split(";").First() : groupId));
    }

    /// <summary>
    /// Builds the yearly chart for the current user. Items for leave and for free days are listed
    /// first, and weekend and work-free items are appended after them.
    /// </summary>
    public async Task<LeaveChartViewModel> GetUserChartDataAsync(int year, int currentUserId, CancellationToken cancellationToken)
    {
        var from = new DateOnly(year == 0 ? DateTime.UtcNow.Year : year, 1, 1);
        var to = new DateOnly(year == 0 ? DateTime.UtcNow.Year : year, 12, 31);

        var rangeService = await _rangeServiceProvider.CreateAsync(cancellationToken).ConfigureAwait(false);
        var leaves = await GetLeavesForYearForCurrentUserAsync(year, currentUserId, cancellationToken).ConfigureAwait(false);
        var allWorkFreeDays = await _workFreeDaysService.GetAsync(cancellationToken);
        // Both bounds are inclusive, so January 1 and December 31 holidays are included.
        var workFreeDays = allWorkFreeDays.Where(a => from.ToDate().ToDateOnly() <= a.Date && a.Date <= to.ToDate().ToDateOnly())
            .ToArray();

        var data =
            LeaveChartViewModel.CreateFromResult(
                leaves.Where(a => a.User.UserId == currentUserId).ToArray(),
                rangeService,
                from.ToDate(),
                to.ToDate(),
                workFreeDays);

        LeaveChartViewModelItem[] weekendsAndWorkFreeDays = await GetWeekendsAndWorkFreeDaysAsync(from, to, cancellationToken).ConfigureAwait(false);
        data.Items = data.Items.Concat(weekendsAndWorkFreeDays).ToArray();

        return data;
    }

    /// <summary>
    /// Weekend items carry the weekend flag with no work-free details, and work-free items carry
    /// their view model with the flag false. A holiday that falls on a weekend therefore appears
    /// twice.
    /// </summary>
    public async Task<LeaveChartViewModelItem[]> GetWeekendsAndWorkFreeDaysAsync(DateOnly from, DateOnly to, CancellationToken cancellationToken)
    {
        var rangeService = await _rangeServiceProvider.CreateAsync(cancellationToken).ConfigureAwait(false);

        var freeDaysList = new List<LeaveChartViewModelItem>();
        var datesWeekendDays = rangeService.GetWeekendDays(from.ToDate(), to.ToDate());
        freeDaysList.AddRange(datesWeekendDays.Select(a => new LeaveChartViewModelItem(a.Date, null, true, null)));

        var allWorkFreeDays = await _workFreeDaysService.GetAsync(cancellationToken);
        var workFreeDays = allWorkFreeDays.Where(a => from.ToDate().ToDateOnly() <= a.Date && a.Date <= to.ToDate().ToDateOnly()).ToArray();
        freeDaysList.AddRange(workFreeDays.Select(a => new LeaveChartViewModelItem(
            a.Date.ToDateTime(),
            WorkFreeDayViewModel.Create(a),
            false,
            null)));

        return freeDaysList.ToArray();
    }

    /// <summary>
    /// Loads the current user's leaves for one calendar year and sets NoOfWorkingDays on each one,
    /// using the leave's own From and To dates.
    /// </summary>
    public async Task<LeaveWithUserAndDateTime[]> GetLeavesForYearForCurrentUserAsync(int year, int currentUserId, CancellationToken cancellationToken)
    {
        var from = new DateOnly(year == 0 ? DateTime.UtcNow.Year : year, 1, 1);
        var to = new DateOnly(year == 0 ? DateTime.UtcNow.Year : year, 12, 31);

        LeaveWithUserAndDateTime[]? leaves = await GetWithUserAndTypeAsync(new LeaveQuery([currentUserId], from, to), cancellationToken).ConfigureAwait(false);
        var rangeService = await _rangeServiceProvider.CreateAsync(cancellationToken).ConfigureAwait(false);

        static int GetWorkDayCount(RangeService service, DateTime start, DateTime end) => service.GetWorkDays(start.ToDate(), end.ToDate()).Length;

        // The with-expression produces a copy of each record in which only NoOfWorkingDays is
        // replaced.
        return leaves.Select(a => a with
        {
            NoOfWorkingDays = GetWorkDayCount(rangeService, a.From, a.To)
        }).ToArray();
    }

    /// <summary>
    /// Expands each leave of the current user into per-date entries through
    /// LeavesByDate.CreateFromResult, passing the requested from..to range along with each leave.
    /// </summary>
    public async Task<LeavesByDate[]> GetLeavesForWorkTimeForCurrentUserAsync(Date from, Date to, int currentUserId, CancellationToken cancellationToken)
    {
        LeaveWithUserAndDateTime[]? leaves =
            await GetWithUserAndTypeAsync(new LeaveQuery([currentUserId], from.ToDateOnly(), to.ToDateOnly()), cancellationToken).ConfigureAwait(false);

        var rangeService = await _rangeServiceProvider.CreateAsync(cancellationToken).ConfigureAwait(false);

        return leaves.SelectMany(a => LeavesByDate.CreateFromResult(a, rangeService, from, to)).ToArray();
    }
}

/*
 * Builds one attendance row per day of a date range for the detailed attendance report. Leaves are
 * first spread into dated entries and grouped by date. Each day then gets its work-free record, a
 * weekend flag, the leave types with the names on leave, and one slot per user group from the
 * active-days result. CreateAttendanceUser sets each slot's status and limit flags according to
 * the attendance filter, and GetLeaveTypesWithUsers folds a day's leaves by type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Dashboard;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Leave.Models;
using Oblatix.ManicTime.Server.WorkFreeDays.Models;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries.ActiveTime;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Attendance;

public class AttendanceDetailsViewModelItem
{
    public DateTime Date { get; set; }

    public WorkFreeDayViewModel WorkFreeDay { get; set; }

    public bool IsWeekend { get; set; }

    public AttendanceUserViewModel[] Users { get; set; }

    public LeaveTypeWithUsernames[] LeaveTypesWithUsers { get; set; }

    public static AttendanceDetailsViewModelItem[] CreateFromResult(Date fromDate, Date toDate,
        ActiveDaysResult activeDaysResult,
        int minActiveTimeInSeconds, RangeService rangeService, LeaveWithUserAndDateTime[] leaves, int attendanceFilter,
        bool isSingleUser, WorkFreeDay[] workFreeDays)
    {
        // A single leave can span several days, so it is expanded into dated entries, built with
        // the range service and the from and to dates, before grouping by date.
        var leavesByDate = leaves.SelectMany(a =>
            LeavesByDate.CreateFromResult(a, rangeService, fromDate, toDate)).ToArray();
        var dateItems = leavesByDate.GroupBy(a => a.Date).ToArray();
        var days = rangeService.GetAllDays(fromDate, toDate, false);
        return days.Select(d =>
        {
            // Grouping by date makes each key unique, so SingleOrDefault finds at most one group.
            // A day with no leave gets null here, which carries through to a null leave list.
            var leavesOfDay = dateItems.SingleOrDefault(g => g.Key == d);

            var leavesByType = leavesOfDay?.GroupBy(r => r.Type?.Name).ToArray();
            var leaveTypeWithUsers = GetLeaveTypesWithUsers(
                leavesByType);

            // Leave details are kept only for the leave-days filter or a single-user report; every
            // other filter sets them to null.
            return new AttendanceDetailsViewModelItem
            {
                Date = d,
                WorkFreeDay = WorkFreeDayViewModel.Create(
                    workFreeDays.FirstOrDefault(s =>
                        s.Date.ToDateTime(TimeOnly.MinValue) == d)),
                IsWeekend = rangeService.IsWeekend(d),
                Users = leaveTypeWithUsers?.Length == 0
                    ? null
                    : activeDaysResult.Groups.Select(t =>
                    {
                        // A slot becomes null when the group's name is among that day's leave
                        // usernames. Users therefore stays index-aligned with
                        // activeDaysResult.Groups, and users on leave are left blank.
                        if (leaveTypeWithUsers == null ||
                            !leaveTypeWithUsers.SelectMany(c => c.Usernames).Contains(t.GroupName))
                            return CreateAttendanceUser(minActiveTimeInSeconds, t, d, attendanceFilter,
                                isSingleUser);
                        return null;
                    }).ToArray(),
                LeaveTypesWithUsers =
                    attendanceFilter == (int)AttendanceFilterBy.LEAVEDAYS || isSingleUser
                        ? leaveTypeWithUsers
                        : null
            };
        }).ToArray();
    }

    private static AttendanceUserViewModel CreateAttendanceUser(int minActiveTimeInSeconds, ActiveDaysGroupViewModel group, DateTime date,
        int attendanceFilter, bool isSingleUser)
    {
        // Matches the group's active day whose start date-time equals the report day; no match
        // means no recorded activity that day.
        var activeDay = group.ActiveDays.SingleOrDefault(g => g.Day.StartDateTime() == date);

        if (activeDay == null)
        {
            // Days with no activity are reported only under the absent-days filter or for a single
            // user; otherwise the slot is null.
            if (attendanceFilter != (int)AttendanceFilterBy.ABSENTDAYS && !isSingleUser)
                return null;

            // Absent applies only when the date falls between the user's first activity and today,
            // inclusive. For example, a date before the first activity, or a future date, gives
            // NotWorkday.
            return new AttendanceUserViewModel
            {
                DisplayName = group.GroupName,
                AttendanceStatus = group.FirstActivityDate <= date && date <= DateTime.Today
                    ? AttendanceStatus.Absent
                    : AttendanceStatus.NotWorkday,
                IsOverLimit = false,
                IsUnderLimit = false
            };
        }

        if (attendanceFilter != (int)AttendanceFilterBy.ACTIVEDAYS && !isSingleUser)
            return null;

        // The duration comes from the averaged start and end times, converted to whole seconds.
        var sec = RangeService.GetDuration(
            Convert.ToInt32(activeDay.ActiveAverageStartTime.TotalSeconds),
            Convert.ToInt32(activeDay.ActiveAverageEndTime.TotalSeconds));

        // A duration exactly equal to the minimum counts as over the limit, and the two flags are
        // always opposites.
        var isOverLimit = sec >= minActiveTimeInSeconds;
        var isUnderLimit = !isOverLimit;

        return new AttendanceUserViewModel
        {
            DisplayName = group.GroupName,
            AttendanceStatus = AttendanceStatus.Active,
            IsOverLimit = isOverLimit,
            IsUnderLimit = isUnderLimit
        };
    }

    private static LeaveTypeWithUsernames[] GetLeaveTypesWithUsers(IGrouping<string, LeavesByDate>[] leavesByType)
    {
        var result = new List<LeaveTypeWithUsernames>();

        // Null or empty input yields null rather than an empty array.
        if (leavesByType == null || !leavesByType.Any()) return null;

        foreach (var leavesOfType in leavesByType)
        {
            var one = leavesOfType.First();
            // Groups are keyed by type name, but only entries whose type color matches the first
            // entry's color are kept. Same-named types with a different color are therefore left
            // out of this group's usernames.
            result.Add(new LeaveTypeWithUsernames(one.Type,
                leavesOfType.Where(g => g.Type?.Color == one.Type?.Color).Select(i => i.DisplayName).ToArray(),
                null));
        }

        return result.ToArray();
    }
}

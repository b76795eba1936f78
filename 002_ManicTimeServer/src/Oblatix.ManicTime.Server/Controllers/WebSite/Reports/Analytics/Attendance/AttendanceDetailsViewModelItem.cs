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
        var leavesByDate = leaves.SelectMany(a =>
            LeavesByDate.CreateFromResult(a, rangeService, fromDate, toDate)).ToArray();
        var dateItems = leavesByDate.GroupBy(a => a.Date).ToArray();
        var days = rangeService.GetAllDays(fromDate, toDate, false);
        return days.Select(a =>
        {
            var d = a;
            var i = dateItems.SingleOrDefault(g => g.Key == d);

            var u = i?.GroupBy(r => r.Type?.Name).ToArray();
            var leaveTypeWithUsers = GetLeaveTypesWithUsers(
                u);

            var f = new AttendanceDetailsViewModelItem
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
                        if (leaveTypeWithUsers == null ||
                            !leaveTypeWithUsers.SelectMany(c => c.Usernames).Contains(t.GroupName))
                            return CreateAttendanceUser(minActiveTimeInSeconds, t, d, attendanceFilter,
                                isSingleUser);
                        return null;
                    }).ToArray(),
                LeaveTypesWithUsers =
                    attendanceFilter == 2 || isSingleUser
                        ? leaveTypeWithUsers
                        : null
            };
            return f;
        }).ToArray();
    }

    private static AttendanceUserViewModel CreateAttendanceUser(int a, ActiveDaysGroupViewModel c, DateTime d,
        int attendanceFilter, bool isSingleUser)
    {
        var date = d;
        var i = c.ActiveDays.SingleOrDefault(g => g.Day.StartDateTime() == date);

        if (i == null)
        {
            if (attendanceFilter != 1 && !isSingleUser)
                return null;

            return new AttendanceUserViewModel
            {
                DisplayName = c.GroupName,
                AttendanceStatus = c.FirstActivityDate <= date && date <= DateTime.Today
                    ? AttendanceStatus.Absent
                    : AttendanceStatus.NotWorkday,
                IsOverLimit = false,
                IsUnderLimit = false
            };
        }

        if (attendanceFilter != 0 && !isSingleUser)
            return null;

        var sec = RangeService.GetDuration(
            Convert.ToInt32(i.ActiveAverageStartTime.TotalSeconds),
            Convert.ToInt32(i.ActiveAverageEndTime.TotalSeconds));

        var isOverLimit = sec >= a;
        var isUnderLimit = !isOverLimit;

        return new AttendanceUserViewModel
        {
            DisplayName = c.GroupName,
            AttendanceStatus = AttendanceStatus.Active,
            IsOverLimit = isOverLimit,
            IsUnderLimit = isUnderLimit
        };
    }

    private static LeaveTypeWithUsernames[] GetLeaveTypesWithUsers(IGrouping<string, LeavesByDate>[] a)
    {
        var result = new List<LeaveTypeWithUsernames>();

        if (a == null || !a.Any()) return null;

        foreach (var f in a)
        {
            var one = f.First();
            result.Add(new LeaveTypeWithUsernames(one.Type,
                f.Where(g => g.Type?.Color == one.Type?.Color).Select(i => i.DisplayName).ToArray(),
                null));
        }

        return result.ToArray();
    }
}

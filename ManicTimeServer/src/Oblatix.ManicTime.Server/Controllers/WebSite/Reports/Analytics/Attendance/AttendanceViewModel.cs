/*
 * Totals attendance figures for the report header, either by summing the per-row counts of summary
 * items or by counting per-user slots across detailed day items. It then derives the percentage of
 * workdays worked.
 */
using System.Linq;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Attendance;

public class AttendanceViewModel
{
    public AttendanceViewModel(AttendanceViewModelItem[] items)
    {
        Items = items;
        Header = new AttendanceViewModelHeader(items);
    }

    public AttendanceViewModelItem[] Items { get; set; }

    public AttendanceViewModelHeader Header { get; set; }
}

public class AttendanceViewModelHeader
{
    public AttendanceViewModelHeader(AttendanceViewModelItem[] items)
    {
        TotalWorkdays = items.Sum(a => a.TotalWorkdayCount);
        TotalActiveWorkdays = items.Sum(a => a.ActiveWorkdayCount);
        TotalAbsentWorkdays = items.Sum(a => a.AbsentWorkdayCount);
        TotalActiveWorkFreeDays = items.Sum(a => a.ActiveWorkFreeDayCount);
        TotalLeaveDays = items.Sum(a => a.LeaveWorkdaysCount);
    }

    public AttendanceViewModelHeader(AttendanceDetailsViewModelItem[] items)
    {
        // Counts every slot, null ones included, on days that are neither a weekend nor work-free.
        TotalWorkdays = items
            .Sum(a => a.Users.Count(c => !a.IsWeekend && a.WorkFreeDay == null)
            );

        TotalActiveWorkdays = items
            .Sum(a => a.Users.Count(c => c?.AttendanceStatus == AttendanceStatus.Active)
            );

        TotalAbsentWorkdays = items
            .Sum(a => a.Users.Count(d =>
            {
                // A slot counts as absent when its day has no leave list, or when its display name
                // appears under one of the day's leave types.
                return a.LeaveTypesWithUsers == null || a.LeaveTypesWithUsers.Any(c =>
                    c.Usernames?.Contains(d?.DisplayName) == true);
            })
            );

        // Only days without a work-free record contribute, and a null Users array adds zero.
        TotalActiveWorkFreeDays = items
            .Sum(a => a.WorkFreeDay == null
                ? a.Users?.Count(c => c?.AttendanceStatus == AttendanceStatus.Active) ?? 0
                : 0);

        // Each username under each leave type counts once for every regular workday.
        TotalLeaveDays = items
            .Where(a => !a.IsWeekend && a.WorkFreeDay == null)
            .Sum(a => a.LeaveTypesWithUsers?.Sum(d => d.Usernames?.Length ?? 0) ?? 0);
    }

    public int TotalWorkdays { get; set; }

    public int TotalActiveWorkdays { get; set; }

    public int TotalAbsentWorkdays { get; set; }

    public int TotalActiveWorkFreeDays { get; set; }

    public int TotalLeaveDays { get; set; }

    /// <summary>
    /// For example, 15 active out of 20 workdays gives 75. With no workdays the result is null,
    /// which avoids dividing by zero.
    /// </summary>
    public double? PercentWorkdaysWorked =>
        TotalWorkdays > 0
            ? (double)TotalActiveWorkdays / TotalWorkdays * 100
            : null;
}

/*
 * Builds work settings for each requested user over a reporting date range. Each user gets their
 * own leave days and expected work-day time. Work-free days, day start shift and active time
 * source are shared by all users. Leaves are expanded to single dates and kept only where they
 * fall inside the range.
 */
using System.Collections.ObjectModel;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Server.WorkFreeDays.Models;
using Oblatix.ManicTime.Shared.Time;

namespace Oblatix.ManicTime.Server.Reporting.ReportQueries.Work;

public record WorkSettings(
    IReadOnlyDictionary<DateOnly, LeaveType> Leaves,
    IReadOnlySet<WorkFreeDay> WorkFreeDays,
    DayStartShift DayStartShift,
    TimeSpanSeconds ExpectedWorkDayWorkTime,
    ActiveTimeSource ActiveTimeSource)
{
    /// <summary>
    /// Shared empty map for users with no leave in range, so Leaves is never null.
    /// </summary>
    private static readonly IReadOnlyDictionary<DateOnly, LeaveType> NoLeaves =
        new ReadOnlyDictionary<DateOnly, LeaveType>(new Dictionary<DateOnly, LeaveType>());

    public static Dictionary<int, WorkSettings> CreateByUserId(WorkSettingsByUserIdParameters parameters)
    {
        var userIdSet = parameters.UserIds.ToHashSet();
        // Duplicate leave type ids throw here, and a leave whose type id is absent throws
        // KeyNotFoundException in the projection below.
        var leaveTypeById = parameters.LeaveTypes.ToDictionary(a => a.Id);

        // Dates from each leave's From.Through(To) outside the requested range are dropped; two
        // leaves of one user on the same date make the inner ToDictionary throw.
        var leavesByUserId = parameters.Leaves
            .Where(a => userIdSet.Contains(a.UserId))
            .SelectMany(a => a.From.Through(a.To).Where(c => c >= parameters.From && c <= parameters.To),
                (a, c) => new { a.UserId, Date = c, LeaveType = leaveTypeById[a.LeaveTypeId] })
            .GroupBy(a => a.UserId)
            .ToDictionary(a => a.Key, a => a.ToDictionary(c => c.Date, c => c.LeaveType));

        // One range-filtered set is shared by reference across every user's settings.
        var workFreeDaysSet = parameters.WorkFreeDays
            .Where(a => a.Date >= parameters.From && a.Date <= parameters.To)
            .ToHashSet();

        // Duplicate user ids throw; a custom per-user expected time overrides the default.
        return parameters.UserIds.ToDictionary(
            a => a,
            a => new WorkSettings(
                leavesByUserId.GetValueOrDefault(a) ?? NoLeaves,
                workFreeDaysSet,
                parameters.DayStartShift,
                parameters.CustomExpectedWorkDayWorktimes.TryGetValue(a, out var expectedWorkDayWorkTime)
                    ? expectedWorkDayWorkTime
                    : parameters.ExpectedWorkDayWorktime,
                parameters.ActiveTimeSource));
    }
}

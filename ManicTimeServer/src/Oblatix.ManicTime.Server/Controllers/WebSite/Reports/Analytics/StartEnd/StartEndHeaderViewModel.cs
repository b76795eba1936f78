/*
 * Builds the summary header for the start/end report from an ActiveDaysResult by pooling the
 * active days of every group and averaging start, end and duration in seconds. All compliance
 * flags start as true. Only when exactly one user is selected does it resolve that user's required
 * presence window and expected hours. It then uses StartEndViewModelHelper to count late and early
 * days and resets the flags against those limits.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Dashboard;
using Oblatix.ManicTime.Server.Controllers.WebSite.Shared;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.StartEnd;

public class StartEndHeaderViewModel
{
    public int? AverageStartTime { get; set; }
    public bool AverageStartTimeOk { get; set; }
    public int? AverageEndTime { get; set; }
    public bool AverageEndTimeOk { get; set; }
    public int? AverageDuration { get; set; }
    /// <summary>
    /// Unlike the other flags, AverageDurationOk is nullable, but CreateFromResult always assigns
    /// it a value.
    /// </summary>
    public bool? AverageDurationOk { get; set; }

    public int? TotalLateForWork { get; set; }
    public int? TotalEarlyLeave { get; set; }

    public bool TotalLateForWorkOk { get; set; }
    public bool TotalEarlyLeaveOk { get; set; }

    public bool RequiredPresenceEnabled { get; set; }

    public bool ExpectedUserWorkHoursEnabled { get; set; }

    public static StartEndHeaderViewModel CreateFromResult(
        ActiveDaysResult result,
        int? requiredPresenceFrom,
        int? requiredPresenceTo,
        int? expectedUserWorkHoursInSeconds,
        int[] userIds,
        Dictionary<int, int> expectedUserWorkHoursByUser,
        Dictionary<int, Tuple<int, int>> expectedPresenceByUser)
    {
        // A null array, or any count other than one, leaves both Enabled flags false and every Ok
        // flag true.
        var hasOneUser = userIds is { Length: 1 };

        var groups = result.Groups;
        // Days are pooled across groups, so a group with more days weighs more in the averages;
        // each average is truncated by the int cast, e.g. 100.7 seconds becomes 100.
        var activeDays = groups.SelectMany(a => a.ActiveDays).ToArray();
        var workedWorkDays = groups.SelectMany(a => a.WorkedWorkDays).ToArray();

        var header = new StartEndHeaderViewModel
        {
            AverageStartTime = activeDays.Any()
                ? (int)activeDays.Average(a => a.ActiveAverageStartTime.TotalSeconds)
                : null,
            AverageEndTime = activeDays.Any()
                ? (int)activeDays.Average(a => a.ActiveAverageEndTime.TotalSeconds)
                : null,
            AverageDuration = activeDays.Any()
                ? (int?)activeDays.Average(a => RangeService.GetDuration(a.ActiveAverageStartTime, a.ActiveAverageEndTime))
                : null,
            AverageStartTimeOk = true,
            AverageEndTimeOk = true,
            AverageDurationOk = true,
        };

        if (hasOneUser)
        {
            var requiredPresence = CustomWorkTimeSettingsHelper.GetRequiredPresenceForUser(
                userId: userIds[0],
                defaultPresenceFrom: requiredPresenceFrom,
                defaultPresenceTo: requiredPresenceTo,
                expectedPresenceByUser: expectedPresenceByUser);
            // Both bounds must resolve; Item1 serves as the required start and Item2 as the
            // required end, compared in seconds against TotalSeconds.
            if (requiredPresence.Item1 is not null && requiredPresence.Item2 is not null)
            {
                header.RequiredPresenceEnabled = true;
                header.TotalEarlyLeave = workedWorkDays.Any()
                    ? StartEndViewModelHelper.GetTotalEarlyLeave(workedWorkDays, requiredPresence.Item2.Value)
                    : null;
                header.TotalLateForWork = workedWorkDays.Any()
                    ? StartEndViewModelHelper.GetTotalLateForWork(workedWorkDays, requiredPresence.Item1.Value)
                    : null;

                // A null count, as when there are no worked work days, is treated as Ok.
                header.TotalEarlyLeaveOk = header.TotalEarlyLeave is null or <= 0;
                header.TotalLateForWorkOk = header.TotalLateForWork is null or <= 0;

                // Starting at or before the required start passes; e.g. an average of 30000
                // against a required 28800 fails.
                header.AverageStartTimeOk = header.AverageStartTime is null || header.AverageStartTime <= requiredPresence.Item1.Value;
                header.AverageEndTimeOk = header.AverageEndTime is null || header.AverageEndTime >= requiredPresence.Item2.Value;
            }

            // The per-user expected duration takes precedence; the default is used only when the
            // lookup yields null.
            var expectedUserWorkHours = CustomWorkTimeSettingsHelper.GetExpectedDurationForUser(
                userIds[0],
                expectedUserWorkHoursByUser) ?? expectedUserWorkHoursInSeconds;

            if (expectedUserWorkHours is not null)
            {
                header.ExpectedUserWorkHoursEnabled = true;
                if (header.AverageDuration is not null)
                {
                    // Passes when the average duration reaches the expected hours; with no active
                    // days nothing is checked and the flag stays true.
                    header.AverageDurationOk = header.AverageDuration - expectedUserWorkHours >= 0;
                }
            }
        }

        return header;
    }
}

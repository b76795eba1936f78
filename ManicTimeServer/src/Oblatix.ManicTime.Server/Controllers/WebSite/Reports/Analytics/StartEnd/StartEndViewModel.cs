/*
 * Builds the start/end report: one StartEndItemViewModel per group of an ActiveDaysResult, then a
 * header summarizing those items. GetItems computes each group's averages. When the group
 * identifies a user, it also resolves that user's expected duration and required presence and
 * counts late and early days. CreateFromResult materializes the items once and decides whether
 * presence totals apply. It then passes the array to CreateHeader, which averages the per-group
 * values rather than the raw days.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Dashboard;
using Oblatix.ManicTime.Server.Controllers.WebSite.Shared;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.StartEnd;

public class StartEndViewModel
{
    public StartEndHeaderViewModel Header { get; set; } = null!;
    public StartEndItemViewModel[] Items { get; set; } = null!;

    /// <summary>
    /// Deferred: the Select runs only when enumerated, so the caller's ToArray ensures each item is
    /// built exactly once.
    /// </summary>
    private static IEnumerable<StartEndItemViewModel> GetItems(ActiveDaysResult result,
                                                                int? requiredPresenceFrom,
                                                                int? requiredPresenceTo,
                                                                int? expectedUserWorkHours,
                                                                int groupBy,
                                                                Dictionary<int, Tuple<int, int>> expectedPresenceByUser,
                                                                Dictionary<int, int> expectedUserWorkHoursByUser)
    {
        return result.Groups.Select(r =>
        {
            var item = new StartEndItemViewModel
            {
                GroupId = r.GroupId,
                GroupName = r.GroupName,
                DataExists = r.ActiveDays.Any()
            };

            item.AverageStartTime = r.ActiveDays.Any()
                ? (int)r.ActiveDays.Average(a => a.ActiveAverageStartTime.TotalSeconds)
                : null;
            item.AverageEndTime = r.ActiveDays.Any()
                ? (int)r.ActiveDays.Average(a => a.ActiveAverageEndTime.TotalSeconds)
                : null;

            // Sum divided by the day count, truncated: e.g. 100, 200 and 301 seconds give 601 / 3
            // = 200.
            item.AverageActiveTime = r.ActiveDays.Any()
                ? (int)(r.ActiveDays.Sum(a => a.ActiveTotalTime.TotalSeconds) / r.ActiveDays.Length)
                : null;
            item.AverageAwayTime = r.ActiveDays.Any()
                ? (int)(r.ActiveDays.Sum(a => a.AwayTotalTime.TotalSeconds) / r.ActiveDays.Length)
                : null;

            item.Duration = r.ActiveDays.Any()
                ? (int?)r.ActiveDays.Average(a => RangeService.GetDuration(a.ActiveAverageStartTime, a.ActiveAverageEndTime))
                : null;

            // Only the Person and PersonDevice groupings yield a user; other groupings get no
            // expected duration or presence.
            var userId = GetUserIdFromGroupId(item.GroupId, groupBy);
            // The per-user setting takes precedence over the default expected hours.
            item.ExpectedDuration = userId is not null
                ? CustomWorkTimeSettingsHelper.GetExpectedDurationForUser(userId.Value,
                       expectedUserWorkHoursByUser) ??
                   expectedUserWorkHours
                : null;

            var (requiredFrom, requiredTo) = userId is not null
                ? CustomWorkTimeSettingsHelper.GetRequiredPresenceForUser(
                    userId.Value,
                    requiredPresenceFrom,
                    requiredPresenceTo,
                    expectedPresenceByUser)
                : new Tuple<int?, int?>(null, null);
            // Both bounds must be known; otherwise ExpectedStartTime, ExpectedEndTime and both day
            // counts stay null.
            if (requiredFrom is not null && requiredTo is not null)
            {
                item.ExpectedStartTime = requiredFrom;
                item.ExpectedEndTime = requiredTo;

                item.DaysEarlyLeave = r.WorkedWorkDays.Any()
                    ? StartEndViewModelHelper.GetTotalEarlyLeave(r.WorkedWorkDays, requiredTo.Value)
                    : null;
                item.DaysLateForWork = r.WorkedWorkDays.Any()
                    ? StartEndViewModelHelper.GetTotalLateForWork(r.WorkedWorkDays, requiredFrom.Value)
                    : null;
            }

            return item;
        });
    }

    /// <summary>
    /// For Person the whole group id is parsed, and for PersonDevice the text before the first ';';
    /// int.Parse throws if that text is not an integer.
    /// </summary>
    private static int? GetUserIdFromGroupId(string groupId, int groupBy)
    {
        switch (groupBy)
        {
            case (int)GroupByUnit.Person:
                return int.Parse(groupId);
            case (int)GroupByUnit.PersonDevice:
                return int.Parse(groupId.Split(';')[0]);
            default:
                return null;
        }
    }

    public static StartEndViewModel CreateFromResult(ActiveDaysResult result,
                                                                 int? requiredPresenceFrom,
                                                                 int? requiredPresenceTo,
                                                                 int? expectedUserWorkHours,
                                                                 int groupBy,
                                                                 Dictionary<int, Tuple<int, int>> expectedPresenceByUser,
                                                                 Dictionary<int, int> expectedDurationByUser)
    {
        // ToArray runs the lazy GetItems once, so CreateHeader and the returned model share the
        // same item instances.
        var items = GetItems(result, requiredPresenceFrom, requiredPresenceTo, expectedUserWorkHours, groupBy,
            expectedPresenceByUser, expectedDurationByUser).ToArray();

        // Presence totals need both default bounds and a non-Team grouping; per-user presence
        // settings alone do not enable them.
        var calculatePresence = requiredPresenceFrom is not null && requiredPresenceTo is not null && groupBy != (int)GroupByUnit.Team;

        var header = CreateHeader(items, calculatePresence);
        return new StartEndViewModel
        {
            Items = items,
            Header = header
        };
    }

    private static StartEndHeaderViewModel CreateHeader(StartEndItemViewModel[] items, bool calculatePresence)
    {
        if (items == null || items.Length == 0)
        {
            return new StartEndHeaderViewModel();
        }

        // Groups without active days are left out. The averages are unweighted means of the
        // per-group values, so a group with one day counts as much as one with twenty.
        var itemsWithData = items.Where(i => i.DataExists).ToArray();
        if (itemsWithData.Length == 0)
        {
            return new StartEndHeaderViewModel();
        }

        var header = new StartEndHeaderViewModel
        {
            AverageStartTime = (int)itemsWithData.Average(r => r.AverageStartTime!.Value),
            AverageEndTime = (int)itemsWithData.Average(t => t.AverageEndTime!.Value),
            AverageStartTimeOk = true,
            AverageEndTimeOk = true,
            AverageDuration = (int)itemsWithData.Average(x => x.Duration!.Value),
            AverageDurationOk = true,
        };

        if (!calculatePresence)
        {
            return header;
        }

        header.RequiredPresenceEnabled = true;
        // Summing int? skips nulls and returns 0 when every value is null, which makes the Ok flag
        // true; all items are summed here, including those without data.
        header.TotalEarlyLeave = items.Sum(r => r.DaysEarlyLeave);
        header.TotalLateForWork = items.Sum(r => r.DaysLateForWork);

        header.TotalEarlyLeaveOk = header.TotalEarlyLeave == 0;
        header.TotalLateForWorkOk = header.TotalLateForWork == 0;

        return header;
    }
}

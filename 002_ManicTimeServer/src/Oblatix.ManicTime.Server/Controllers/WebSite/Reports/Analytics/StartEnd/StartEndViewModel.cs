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
            var i = new StartEndItemViewModel
            {
                GroupId = r.GroupId,
                GroupName = r.GroupName,
                DataExists = r.ActiveDays.Any()
            };

            i.AverageStartTime = r.ActiveDays.Any()
                ? (int)r.ActiveDays.Average(a => a.ActiveAverageStartTime.TotalSeconds)
                : null;
            i.AverageEndTime = r.ActiveDays.Any()
                ? (int)r.ActiveDays.Average(a => a.ActiveAverageEndTime.TotalSeconds)
                : null;

            i.AverageActiveTime = r.ActiveDays.Any()
                ? (int)(r.ActiveDays.Sum(a => a.ActiveTotalTime.TotalSeconds) / r.ActiveDays.Length)
                : null;
            i.AverageAwayTime = r.ActiveDays.Any()
                ? (int)(r.ActiveDays.Sum(a => a.AwayTotalTime.TotalSeconds) / r.ActiveDays.Length)
                : null;

            i.Duration = r.ActiveDays.Any()
                ? (int?)r.ActiveDays.Average(a => RangeService.GetDuration(a.ActiveAverageStartTime, a.ActiveAverageEndTime))
                : null;

            var userId = GetUserIdFromGroupId(i.GroupId, groupBy);
            i.ExpectedDuration = userId is not null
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
            if (requiredFrom is not null && requiredTo is not null)
            {
                i.ExpectedStartTime = requiredFrom;
                i.ExpectedEndTime = requiredTo;

                i.DaysEarlyLeave = r.WorkedWorkDays.Any()
                    ? StartEndViewModelHelper.GetTotalEarlyLeave(r.WorkedWorkDays, requiredTo.Value)
                    : null;
                i.DaysLateForWork = r.WorkedWorkDays.Any()
                    ? StartEndViewModelHelper.GetTotalLateForWork(r.WorkedWorkDays, requiredFrom.Value)
                    : null;
            }

            return i;
        });
    }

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
        var items = GetItems(result, requiredPresenceFrom, requiredPresenceTo, expectedUserWorkHours, groupBy,
            expectedPresenceByUser, expectedDurationByUser).ToArray();

        var calculatePresence = requiredPresenceFrom is not null && requiredPresenceTo is not null && groupBy != (int)GroupByUnit.Team;

        var r = CreateHeader(items, calculatePresence);
        return new StartEndViewModel
        {
            Items = items,
            Header = r
        };
    }

    private static StartEndHeaderViewModel CreateHeader(StartEndItemViewModel[] items, bool calculatePresence)
    {
        if (items == null || items.Length == 0)
        {
            return new StartEndHeaderViewModel();
        }

        var itemsWithData = items.Where(i => i.DataExists).ToArray();
        if (itemsWithData.Length == 0)
        {
            return new StartEndHeaderViewModel();
        }

        var r = new StartEndHeaderViewModel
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
            return r;
        }

        r.RequiredPresenceEnabled = true;
        r.TotalEarlyLeave = items.Sum(r => r.DaysEarlyLeave);
        r.TotalLateForWork = items.Sum(r => r.DaysLateForWork);

        r.TotalEarlyLeaveOk = r.TotalEarlyLeave == 0;
        r.TotalLateForWorkOk = r.TotalLateForWork == 0;

        return r;
    }
}

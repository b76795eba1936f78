/*
 * Turns leaves into chart data by expanding each one into per-day LeavesByDate records within the
 * report range. Those records are grouped by date into chart items and by leave type into header
 * totals. Each item carries the matching work-free day, the weekend flag and, per leave type name,
 * the users on leave.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Leave.Models;

using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics;
using Oblatix.ManicTime.Server.WorkFreeDays.Models;
using Oblatix.ManicTime.Shared;
using System;
using System.Collections.Generic;
using System.Linq;

public class LeaveChartViewModel
{
    public LeaveChartViewModelHeaderItem[] HeaderItems { get; set; }

    public LeaveChartViewModelItem[] Items { get; set; }

    public static LeaveChartViewModel CreateFromResult(LeaveWithUserAndDateTime[] leaves, RangeService rangeService, Date fromDate, Date toDate, WorkFreeDay[] workFreeDays)
    {
        // The expansion is materialized once so that both groupings below reuse the same records.
        var allLeaves = leaves.SelectMany(a => LeavesByDate.CreateFromResult(a, rangeService, fromDate, toDate)).ToArray();
        var leavesByDate = allLeaves.GroupBy(a => a.Date).ToArray();
        var leavesByType = allLeaves.GroupBy(a => a.Type).ToArray();
        var items = new List<LeaveChartViewModelItem>();

        foreach (var leavesOnDate in leavesByDate)
        {
            // The first record in the group supplies the date and the weekend flag for the whole
            // item.
            var firstLeave = leavesOnDate.First();

            // The work-free day is matched by calendar date; with no match, FirstOrDefault passes
            // null to WorkFreeDayViewModel.Create.
            items.Add(new LeaveChartViewModelItem(firstLeave.Date, WorkFreeDayViewModel.Create(
                   workFreeDays.FirstOrDefault(a => a.Date == DateOnly.FromDateTime(firstLeave.Date))),
                   firstLeave.IsWeekend,
                   GetLeaveTypesWithUsers(leavesOnDate.GroupBy(a => a.Type?.Name))));
        }

        // Totals count per-day records, not distinct dates, so two users on leave on the same day
        // add two days; workdays are records that are neither weekend nor work-free.
        var headers = leavesByType.Select(a => new LeaveChartViewModelHeaderItem
        {
            Type = a.Key,
            TotalDays = a.Count(),
            TotalWeekendsDays = a.Count(c => c.IsWeekend),
            TotalWorkFreeDays = a.Count(d => d.IsWorkFreeDay),
            TotalWorkdays = a.Count(e => e.IsWeekend is false && e.IsWorkFreeDay is false),
        }).ToArray();

        return new LeaveChartViewModel
        {
            HeaderItems = headers,
            Items = items.ToArray()
        };
    }

    /// <summary>
    /// Within each type-name group, display names are kept only where the colour equals that of the
    /// group's first record, and that record's type and leave id represent the whole group.
    /// </summary>
    private static LeaveTypeWithUsernames[] GetLeaveTypesWithUsers(IEnumerable<IGrouping<string, LeavesByDate>> leavesByTypeName)
    {
        var leaveTypesWithUsernames = new List<LeaveTypeWithUsernames>();

        foreach (var items in leavesByTypeName)
        {
            var firstLeave = items.First();

            leaveTypesWithUsernames.Add(new LeaveTypeWithUsernames(firstLeave.Type, items.Where(a => a.Type?.Color == firstLeave.Type?.Color).Select(a => a.DisplayName).ToArray(), firstLeave.LeaveId));
        }

        return leaveTypesWithUsernames.ToArray();
    }
}

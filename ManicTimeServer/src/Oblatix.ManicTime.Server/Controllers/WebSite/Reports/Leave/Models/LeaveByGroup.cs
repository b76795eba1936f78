/*
 * Builds one user's leave entry for a group report by flattening the work days covered by each of
 * the user's leaves into a single array, along with the group id and user names.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Leave.Models;

using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Helpers;
using System;
using System.Collections.Generic;

public class LeaveByGroup
{
    public string GroupId { get; set; }
    public string Username { get; set; }
    public string DisplayName { get; set; }
    public DateTime[] LeaveWorkDays { get; set; }

    public static LeaveByGroup CreateFromResult(LeaveWithUserAndDateTime[] leaves, string id, string username, string displayName, RangeService rangeService, Date? fromDate, Date? toDate)
    {
        var leaveWorkDays = new List<DateTime>();

        // Each leave is clamped to the optional range before RangeService expands it: the start
        // takes the later of leave start and fromDate, the end the earlier of leave end and
        // toDate. For example, a leave from the 3rd to the 10th with fromDate the 5th is passed as
        // the 5th to the 10th. Overlapping leaves are not merged, so one day can appear twice.
        foreach (var leave in leaves)
            leaveWorkDays.AddRange(rangeService.GetWorkDays(fromDate.HasValue
                ? Date.Max(leave.From.ToDate(), fromDate.Value)
                : leave.From.ToDate(),
             toDate.HasValue
                 ? Date.Min(leave.To.ToDate(), toDate.Value)
                 : leave.To.ToDate()));

        return new LeaveByGroup
        {
            GroupId = id,
            Username = username,
            DisplayName = displayName,
            LeaveWorkDays = leaveWorkDays.ToArray(),
        };
    }
}

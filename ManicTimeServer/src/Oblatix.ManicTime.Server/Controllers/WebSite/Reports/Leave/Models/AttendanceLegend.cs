/*
 * Carries leave totals per type plus counts of active, absent, weekend and work-free days; it only
 * holds values and computes nothing.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Leave.Models;

using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Server.LeaveOfAbsence;

public class AttendanceLegend
{
    public LeaveByTypeTotalWorkDays[] Types { get; set; }
    public int ActiveDaysCount { get; set; }
    public int AbsentDaysCount { get; set; }
    public int WeekendsCount { get; set; }
    public int WorkFreeDaysCount { get; set; }
}

/*
 * Holds one leave type's totals for the chart header: all counted days, plus how many of them were
 * workdays, work-free days and weekend days.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Leave.Models;

using Oblatix.ManicTime.Server.LeaveOfAbsence;

public class LeaveChartViewModelHeaderItem
{
    public LeaveType Type { get; set; }

    public int TotalDays { get; set; }

    public int TotalWorkdays { get; set; }

    public int TotalWorkFreeDays { get; set; }

    public int TotalWeekendsDays { get; set; }
}

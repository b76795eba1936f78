/*
 * Holds one row of the start/end report for a single group: averaged times in seconds, counts of
 * late and early days, and the expected presence window and duration when they apply to that
 * group.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.StartEnd;

public class StartEndItemViewModel
{
    public string GroupId { get; set; } = null!;
    public string GroupName { get; set; } = null!;

    public int? AverageStartTime { get; set; }
    public int? AverageEndTime { get; set; }
    public int? AverageActiveTime { get; set; }
    public int? AverageAwayTime { get; set; }

    public int? Duration { get; set; }
    public int? ExpectedDuration { get; set; }

    public int? DaysEarlyLeave { get; set; }
    public int? DaysLateForWork { get; set; }

    public int? ExpectedStartTime { get; set; }
    public int? ExpectedEndTime { get; set; }

    public bool DataExists { get; set; }
}

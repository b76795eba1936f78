/*
 * Builds the day view's list of untagged active time for one day, turning second offsets within
 * that day into JSON date-time pairs.
 */
using Oblatix.ManicTime.Shared.Intervals;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries.UntaggedTime;
using Oblatix.ManicTime.Shared.Time;
using System.Linq;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Personal.DayView;

public class DayViewUntaggedTimeViewModel
{
    public Interval<long>[] DateIntervals { get; private set; }

    public static DayViewUntaggedTimeViewModel CreateFromResult(UntaggedTimeReportResult result, DayStartShift shiftDayStart)
    {
        // Intervals are grouped by shifted day, but only the group whose date equals
        // result.FromDate is kept; other days in the result are dropped.
        return new DayViewUntaggedTimeViewModel
        {
            DateIntervals = result
                .GetUntaggedActiveIntervalsByDate(shiftDayStart)
                .Where(a => a.Date == Oblatix.ManicTime.Shared.Helpers.SharedDateTimeHelper.ToDate(result.FromDate))
                .SelectMany(a =>
                {
                    // Start and End are seconds from that day's start, so Start 3600 and End 5400
                    // become day start plus one hour to day start plus ninety minutes.
                    return a.Intervals.Select(c => new Interval<long>(
                        JsonHelper.ToJsonDateTime(a.Date.StartDateTime().AddSeconds(c.Start)),
                        JsonHelper.ToJsonDateTime(a.Date.StartDateTime().AddSeconds(c.End))));
                }).ToArray()
        };
    }
}

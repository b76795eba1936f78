/*
 * Counts, from per-day averages in seconds, the days that ended before the required end or started
 * after the required start; both comparisons are strict, so a start of exactly 28800 against 28800
 * is not late.
 */
using System.Collections.Generic;
using System.Linq;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries.ActiveTime;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.StartEnd;

public static class StartEndViewModelHelper
{
    public static int GetTotalEarlyLeave(IEnumerable<GetActiveTimeDay> activeDays, int requiredPresenceTo)
    {
        return activeDays.Count(a => a.ActiveAverageEndTime.TotalSeconds < requiredPresenceTo);
    }

    public static int GetTotalLateForWork(IEnumerable<GetActiveTimeDay> activeDays, int requiredPresenceFrom)
    {
        return activeDays.Count(a => a.ActiveAverageStartTime.TotalSeconds > requiredPresenceFrom);
    }
}

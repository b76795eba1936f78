/*
 * Works out expected and actual work time over past days for reporting, leaving out today. The
 * expected time is the number of past days that have a valid active range, multiplied by a per-day
 * target. The total time adds up each past day's work time. Each calculation has two overloads,
 * one for GetActiveTimeDay records and one for DayWorkSummary records. When no past day qualifies,
 * the methods return null by default.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries.ActiveTime;
using Oblatix.ManicTime.Server.Controllers.WebSite.Personal.Dashboard;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.Settings;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Today
{
	public class WorktimeService
	{
        /// <summary>
        /// Example: three past days with a valid range and a target of 28800 seconds give 86400;
        /// today's entry is never counted.
        /// </summary>
        public static int? GetExpectedWorkTime(IEnumerable<GetActiveTimeDay> activeDays, double expectedUserWorkHoursInSeconds, bool shouldReturnZero = false)
        {
            var historyDays = activeDays
                .Where(a => a.Day != Date.Today)
                .Select(a => RangeService.GetDuration(a.ActiveAverageStartTime, a.ActiveAverageEndTime))
                .Where(a => a.HasValue)
                .Count();

            // A day counts only when RangeService returns a duration for its average start and
            // end.
            if (historyDays > 0)
            {
                // The product is truncated to int, so fractional seconds are dropped.
                return (int)(historyDays * expectedUserWorkHoursInSeconds); //expectedUserWorkHoursInSeconds is per day
            }

            // With no qualifying day, null means "no expectation"; shouldReturnZero lets callers
            // get 0 instead.
            return shouldReturnZero ? 0 : (int?)null;
        }
        public static int? GetExpectedWorkTime(IEnumerable<DayWorkSummary> activeDays, double expectedUserWorkHoursInSeconds, bool shouldReturnZero = false)
        {
            // A missing start or end is replaced by its default value before the range is checked,
            // so the day is still tested rather than skipped outright.
            var historyDays = activeDays
                .Where(a => a.Date.ToDate() != Date.Today)
                .Select(a => RangeService.GetDuration(a.ActiveStart.GetValueOrDefault().ToTimeSpan(), a.ActiveEnd.GetValueOrDefault().ToTimeSpan()))
                .Where(a => a.HasValue)
                .Count();

            if (historyDays > 0)
            {
                return (int)(historyDays * expectedUserWorkHoursInSeconds); //expectedUserWorkHoursInSeconds is per day
            }

            return shouldReturnZero ? 0 : (int?)null;
        }
        /// <summary>
        /// Today's entry is dropped before summing, matching the expected-time overloads so the two
        /// figures cover the same days.
        /// </summary>
        public static int? GetTotalWorkTime(IEnumerable<GetActiveTimeDay> activeDays, ActiveTimeSource activeTimeSource)
        {
            var history = activeDays
                .Where(a => a.Day != Date.Today)
                .Select(a => RangeService.GetTotalWorkTime(a, activeTimeSource))
                .ToArray();

            // Empty history returns null rather than 0, so "no past days" stays distinct from
            // "zero work".
            return history.Any() ? history.Sum() : (int?)null;
        }
        public static int? GetTotalWorkTime(IEnumerable<DayWorkSummary> activeDays, ActiveTimeSource activeTimeSource)
        {
            // Work time comes straight from the summary; the activeTimeSource argument is not read
            // here.
            var history = activeDays
                .Where(a => a.Date.ToDate() != Date.Today)
                .Select(a => (long)a.WorkTime)
                .ToArray();

            // Adding the values as long avoids overflow while summing, but the cast back to int
            // can still wrap if the total is above int range.
            return history.Any() ? (int)history.Sum() : (int?)null;
        }
	}
}

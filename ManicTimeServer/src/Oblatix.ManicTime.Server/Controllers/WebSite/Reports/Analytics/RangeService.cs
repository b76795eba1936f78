/*
 * Turns date ranges into arrays of day-start DateTime values for all days, work days, work-free
 * days and weekend days. It uses the fixed list of work-free dates passed to the constructor and
 * also computes durations and expected work times in seconds. Every range method returns an empty
 * array when the start date is after the end date. The static helpers work on active-time query
 * rows and need no instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Oblatix.ManicTime.Server.Controllers.WebSite.Shared;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Server.WorkFreeDays;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries.ActiveTime;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics
{
    public class RangeService
    {
        /// <summary>
        /// 86,400; also the duration returned when start and end are equal.
        /// </summary>
        private const int SecondsPerDay = 24 * 60 * 60;
        public Date[] WorkFreeDays { get; private set; }

        public RangeService(Date[] workFreeDates)
        {
            WorkFreeDays = workFreeDates;
        }

        public static int? GetDuration(TimeSpan? startTime, TimeSpan? endTime)
        {
            if (startTime is null || endTime is null)
            {
                return null;
            }

            // Convert.ToInt32 rounds TotalSeconds to the nearest whole second, ties to even,
            // before delegating.
            return GetDuration(Convert.ToInt32(startTime.Value.TotalSeconds), Convert.ToInt32(endTime.Value.TotalSeconds));
        }

        /// <summary>
        /// Times are seconds after midnight, and equal times count as a full day. A start later
        /// than the end wraps past midnight: start 79,200 (22:00) and end 7,200 (02:00) give 86,400
        /// − 79,200 + 7,200 = 14,400.
        /// </summary>
        public static int? GetDuration(int? startTime, int? endTime)
        {
            if (startTime is null || endTime is null)
            {
                return null;
            }

            if (endTime.Value == startTime.Value)
            {
                return SecondsPerDay;
            }
            if (startTime.Value > endTime.Value)
            {
                return (SecondsPerDay - startTime.Value) + endTime.Value;
            }
            else
            {
                return endTime.Value - startTime.Value;
            }
        }

        public DateTime[] GetAllDays(Date fromDate, Date toDate, bool tillToday)
        {
            if (fromDate > toDate)
            {
                return new DateTime[0];
            }

            var dates = fromDate.Through(toDate);

            // Drops days after Date.Today, so a range reaching into the future stops at today.
            if (tillToday)
            {
                dates = dates.Where(a => a <= Date.Today);
            }

            return dates.Select(a => a.StartDateTime()).ToArray();
        }

        public DateTime[] GetWorkDays(Date fromDate, Date toDate, bool tillToday = false)
        {
            if (fromDate > toDate)
            {
                return new DateTime[0];
            }

            // A work day is a weekday that is not in the work-free list.
            var dates = fromDate.Through(toDate).Where(a => a.IsWeekDay && WorkFreeDays.All(c => c != a));

            if (tillToday)
            {
                dates = dates.Where(a => a <= Date.Today);
            }

            return dates.Select(a => a.StartDateTime()).ToArray();
        }

        /// <summary>
        /// A date counts only if it is in the work-free list. includeWeekend also admits listed
        /// dates that are not weekdays, but unlisted weekend days are never returned.
        /// </summary>
        public DateTime[] GetWorkFreeDays(Date fromDate, Date toDate, bool includeWeekend = false)
        {
            if (fromDate > toDate)
            {
                return new DateTime[0];
            }

            return fromDate.Through(toDate).Where(a => IsWorkFreeDay(a, includeWeekend)).Select(a => a.StartDateTime()).ToArray();
        }

        public DateTime[] GetWeekendDays(Date fromDate, Date toDate)
        {
            if (fromDate > toDate)
            {
                return new DateTime[0];
            }

            return fromDate.Through(toDate).Where(a => !a.IsWeekDay).Select(a => a.StartDateTime()).ToArray();
        }

        /// <summary>
        /// AverageStartEndTime measures the span between the day's average start and end, wrapping
        /// past midnight as GetDuration does. Other sources use total active time. The non-null
        /// TimeSpans passed in always give a value.
        /// </summary>
        public static int GetTotalWorkTime(GetActiveTimeDay activeDay, ActiveTimeSource activeTimeSource)
        {
            if (activeTimeSource == ActiveTimeSource.AverageStartEndTime)
            {
                return (GetDuration(activeDay.ActiveAverageStartTime, activeDay.ActiveAverageEndTime))!.Value;
            }

            return (int)activeDay.ActiveTotalTime.TotalSeconds;
        }

        /// <summary>
        /// Sums as long so that many days of seconds cannot overflow int; the active-time path sums
        /// doubles and truncates the total.
        /// </summary>
        public static long GetTotalWorkTime(IEnumerable<GetActiveTimeDay> activeDays, ActiveTimeSource activeTimeSource)
        {
            if (activeTimeSource == ActiveTimeSource.AverageStartEndTime)
            {
                return activeDays.Sum(a => (long)GetDuration(a.ActiveAverageStartTime, a.ActiveAverageEndTime)!.Value);
            }

            return (long)activeDays.Sum(a => a.ActiveTotalTime.TotalSeconds);
        }

        public bool IsWorkFreeDay(DateTime d, bool includeWeekend = false) => IsWorkFreeDay(new Date(d), includeWeekend);

        public bool IsWorkFreeDay(Date d, bool includeWeekend = false)
        {
            return (includeWeekend || d.IsWeekDay) && WorkFreeDays.Any(a => a == d);
        }

        public bool IsWorkDay(DateTime d) => IsWorkDay(new Date(d));

        public bool IsWeekend(Date d) => !d.IsWeekDay;

        public bool IsWeekend(DateTime d) => IsWeekend(new Date(d));

        public bool IsWorkDay(Date d)
        {
            return d.IsWeekDay && WorkFreeDays.All(a => a != d);
        }

        /// <summary>
        /// Sums one expected duration per active user, using the user's custom value if set and the
        /// default otherwise. Example: users 1 and 2, user 1 custom 21,600, default 28,800 gives
        /// 50,400.
        /// </summary>
        public static int GetExpectedUserWorkHoursByActiveUsers(GetActiveTimeDay wd, int expectedUserWorkHoursInSeconds, Dictionary<int, int> expectedUserWorkHoursByUser)
        {
            return wd.ActiveUserIds.Sum(a => CustomWorkTimeSettingsHelper.GetExpectedDurationForUser(a, expectedUserWorkHoursByUser) ?? expectedUserWorkHoursInSeconds);
        }

        /// <summary>
        /// Returns a value only when all the days together have exactly one distinct user; zero or
        /// several users give null.
        /// </summary>
        public static int? GetGroupExpectedWorkHour(GetActiveTimeDay[] groupActiveDays, int expectedUserWorkHoursInSeconds, Dictionary<int, int> expectedUserWorkHoursByUser)
        {
            var distinctGroupActiveDaysUserIds = groupActiveDays.SelectMany(a => a.ActiveUserIds).Distinct().ToArray();

            if (distinctGroupActiveDaysUserIds.Length == 1)
            {
                return CustomWorkTimeSettingsHelper.GetExpectedDurationForUser(distinctGroupActiveDaysUserIds.First(), expectedUserWorkHoursByUser) ?? expectedUserWorkHoursInSeconds;
            }

            return null;
        }

        /// <summary>
        /// Averages the start and end times of every active day across all groups, rounded to whole
        /// seconds; both are null when there are no days.
        /// </summary>
        public static Tuple<int?, int?> GetStartAndEndTime(Dashboard.ActiveDaysResult activeDaysResult)
        {
            var activeDays = activeDaysResult.Groups.SelectMany(a => a.ActiveDays);

            var startTime = activeDays.Any() ? Convert.ToInt32(activeDays.Average(a => a.ActiveAverageStartTime.TotalSeconds)) : (int?)null;

            var endTime = activeDays.Any() ? Convert.ToInt32(activeDays.Average(a => a.ActiveAverageEndTime.TotalSeconds)) : (int?)null;

            return new Tuple<int?, int?>(startTime, endTime);
        }
    }
}

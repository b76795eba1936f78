/*
 * Builds one report row per user for a given day from per-user day summaries, leave data, client
 * stopwatch states, last-active timestamps and per-user work-hour and presence settings.
 * CreateFromResult maps each dictionary entry to a TodayAllViewModel in an object initializer,
 * then fills last-active seconds and week and month totals. GetUserDayState and
 * GetSecondsSinceLastActiveTime compare against the local clock with a ten-minute grace, and their
 * time-based results apply only when the date is today. The delta and percent properties are
 * computed on each read from the stored values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Oblatix.ManicTime.Server.ClientStates;
using Oblatix.ManicTime.Server.Controllers.WebSite.Personal.Dashboard;
using Oblatix.ManicTime.Server.Controllers.WebSite.Shared;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries.LastActiveTime;
using Oblatix.ManicTime.Shared.Time;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Today
{
	public class TodayAllViewModel
    {
	    public string GroupId { get; set; }
	    public string GroupName { get; set; }
	    public UserDayState UserDayState { get; set; }
	    public string? LeaveColor { get; set; }
	    public string? LeaveType { get; set; }
		public int? StartTime { get; set; }
	    public int? EndTime { get; set; }
	    public int? ExpectedStartTime { get; set; }
	    public int? ExpectedEndTime { get; set; }
	    public int? AwayDuringWork { get; set; }
	    public int? SecondsSinceLastActiveTime { get; set; }
	    public StopwatchViewModel[] Stopwatch { get; set; }
	    public int? ExpectedUserWorkHoursInSeconds { get; set; }
	    public int? ExpectedWorkTimeWeek { get; set; }
	    public int? ExpectedWorkTimeMonth { get; set; }
	    public int? ActualWorkTimeWeek { get; set; }
	    public int? ActualWorkTimeMonth { get; set; }
	    public int? Duration { get; set; }
	    /// <summary>
	    /// Nullable arithmetic, so the delta is null if either side is null; for example, an actual
	    /// 144000 and an expected 129600 give 14400.
	    /// </summary>
	    public int? DeltaWeek => this.ActualWorkTimeWeek - this.ExpectedWorkTimeWeek;
	    public int? DeltaMonth => this.ActualWorkTimeMonth - this.ExpectedWorkTimeMonth;
	    public int? DurationDiff => this.Duration - this.ExpectedUserWorkHoursInSeconds;
        /// <summary>
        /// Computed only when Duration is positive, which avoids dividing by zero; for example,
        /// AwayDuringWork 1800 over Duration 28800 gives 6.25.
        /// </summary>
        public double? PercentAway => this.Duration > 0 ? this.AwayDuringWork / (double?) this.Duration * 100 : null;

		public static TodayAllViewModel[] CreateFromResult(Date date, Date weekStartDate, Date monthStartDate,
            GetLastActiveTimeGroup[] lastActiveTimeResult, bool requiredPresenceEnabled, int? requiredPresenceFrom,
            double generalExpectedUserWorkHours, ClientState[] clientStates, RangeService rangeService, Dictionary<int, Tuple<int, int>> expectedPresenceByUser,
            Dictionary<int, int> expectedWorkHoursByUser, Dictionary<ServerUser, DayWorkSummary[]> dayWorkSummaryMapWithUsernames)
        {
            // Stays null for every user and is passed unchanged to the presence helper.
            var requiredPresenceUntilSeconds = default(int?);
	        // For example, 7.5 hours becomes 27000 seconds; this is the fallback for users missing
	        // from expectedWorkHoursByUser.
	        var generalExpectedUserWorkHoursInSeconds =
		        Convert.ToInt32(TimeSpan.FromHours(generalExpectedUserWorkHours).TotalSeconds);

	        var result = dayWorkSummaryMapWithUsernames.Select(x =>
	        {
				// Keeps only days with some active time or on which the user should be at work. A
				// day with neither therefore yields a null summary below, which gives the Absent
				// state and null times. SingleOrDefault throws if two summaries share the date.
				var dayWorkSummaries = x.Value.Where(y=>y.ActiveTime > TimeSpanSeconds.Zero || y.ShouldBeAtWork).ToArray();
                var dayWorkSummary = dayWorkSummaries.SingleOrDefault(y => y.Date == date.ToDateOnly());
				// Leave state, color and name are read from the unfiltered summaries, so leave is
				// shown even on a day with no activity.
				var model = new TodayAllViewModel
				{
					GroupId = x.Key.UserId.ToString(),
					GroupName = x.Key.DisplayName,
					UserDayState = x.Value.SingleOrDefault(y=> y.Date == date.ToDateOnly())?.LeaveType != null
		                       ? UserDayState.Leave
						                           : GetUserDayState(date, dayWorkSummary),
                   LeaveColor = x.Value.SingleOrDefault(y => y.Date == date.ToDateOnly())?.LeaveType?.Color,
                   LeaveType = x.Value.SingleOrDefault(y => y.Date == date.ToDateOnly())?.LeaveType?.Name,
                   ExpectedStartTime = !requiredPresenceEnabled
		                                    ? (int?) null
						                    : Oblatix.ManicTime.Server.Controllers.WebSite.Shared.CustomWorkTimeSettingsHelper.GetRequiredPresenceForUser(x.Key.UserId, requiredPresenceFrom, requiredPresenceUntilSeconds, expectedPresenceByUser).Item1,
		                   StartTime =
			                   dayWorkSummary?.ActiveStart == null
				                   ? (int?) null
				                   : (int?) dayWorkSummary.ActiveStart.Value.ToTimeSpanSeconds(),
		                   EndTime =
			                   dayWorkSummary?.ActiveEnd == null
				                   ? (int?) null
				                   : (int?) dayWorkSummary.ActiveEnd.Value.ToTimeSpanSeconds(),
		                   Stopwatch = clientStates.Where(y => y.UserId == x.Key.UserId).Select(y => new StopwatchViewModel(y.StopwatchState)).ToArray(),
		                   Duration = (int?) dayWorkSummary?.WorkTime,
                   ExpectedUserWorkHoursInSeconds = (Oblatix.ManicTime.Server.Controllers.WebSite.Shared.CustomWorkTimeSettingsHelper.GetExpectedDurationForUser(x.Key.UserId, expectedWorkHoursByUser) ??
				                                     generalExpectedUserWorkHoursInSeconds),
				   AwayDuringWork = (int?) dayWorkSummary?.AwayTime
				};

				// Matches on the GroupId string set in the initializer; users with no last-active
				// entry get null.
				model.SecondsSinceLastActiveTime = lastActiveTimeResult.Any(y => y.GroupId == model.GroupId) ? GetSecondsSinceLastActiveTime(date, lastActiveTimeResult.Single(y=>y.GroupId == model.GroupId).LastActiveTime) : null;

                // Both windows start at the given start dates and exclude the current calendar day
                // rather than the date parameter. There is no upper bound, so any later days still
                // in the filtered set are counted too.
                var expectedWorkTimesInWeek = dayWorkSummaries.Where(z => z.Date >= weekStartDate.ToDateOnly() && z.Date != Date.Today.ToDateOnly()).ToArray();
                var expectedWorkTimesInMonth = dayWorkSummaries.Where(z => z.Date >= monthStartDate.ToDateOnly() && z.Date != Date.Today.ToDateOnly()).ToArray();
                // These totals are set even when a window is empty, unlike the nullable fields in
                // the initializer.
                model.ExpectedWorkTimeWeek = (int?)expectedWorkTimesInWeek.Sum(y => y.ExpectedWorkTime);
                model.ExpectedWorkTimeMonth = (int?) expectedWorkTimesInMonth.Sum(y => y.ExpectedWorkTime);
                model.ActualWorkTimeWeek = (int?)expectedWorkTimesInWeek.Sum(y => y.WorkTime);
                model.ActualWorkTimeMonth = (int?)expectedWorkTimesInMonth.Sum(y => y.WorkTime);

                return model;
	        }).ToArray();
	        return result;
        }

        /// <summary>
        /// Returns null for past dates or an unknown time. Activity within the last ten minutes
        /// counts as zero; otherwise the result is the elapsed seconds, so a user last active 30
        /// minutes ago gives 1800.
        /// </summary>
        private static int? GetSecondsSinceLastActiveTime(Date date, DateTime? lastActiveTime)
        {
            if (lastActiveTime == null || date != Date.Today)
                return null;

            var now = DateTime.Now.AddMinutes(-10);
            if (now < lastActiveTime)
                return 0;

            return Convert.ToInt32(
                (DateTime.Now - lastActiveTime.Value).TotalSeconds);
        }

        /// <summary>
        /// Absent when there is no summary or no active end. Past dates with an end are Active. For
        /// today, the state is Active if the active end is later than ten minutes ago, otherwise
        /// Away; for example, at 14:00 an end of 13:55 is Active and 13:45 is Away.
        /// </summary>
        private static UserDayState GetUserDayState(Date date, DayWorkSummary? dayWorkSummary)
        {
            if (dayWorkSummary?.ActiveEnd == null)
	            return UserDayState.Absent;

            if (date != Oblatix.ManicTime.Shared.Date.Today)
	            return UserDayState.Active;

            var now = DateTime.Now;
            now = now.AddMinutes(-10);
            // Only the time of day is compared, not the full date and time.
            return now.TimeOfDay < dayWorkSummary.ActiveEnd.Value.ToTimeSpan() ? UserDayState.Active : UserDayState.Away;
        }
	}

}

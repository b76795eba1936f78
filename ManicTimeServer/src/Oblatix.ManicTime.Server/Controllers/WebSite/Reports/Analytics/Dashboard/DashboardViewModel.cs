/*
 * Builds the analytics dashboard figures for a date range from each user's per-day work summaries.
 * CreateFromResult flattens every user's days into one array to get counts, totals and averages.
 * It then builds per-user lists of late-arrival, early-leave and short days, passes the averaged
 * start and end times to the chart builder, and calls SetTopAchievers to pick the leaders. The
 * percentage properties are computed from the stored counts and return null when their denominator
 * is zero. Start and end times are averaged as seconds elapsed since the shifted day start, then
 * converted back to clock times.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Oblatix.ManicTime.Server.Controllers.WebSite.Personal.Dashboard;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Usage;
using Oblatix.ManicTime.Server.Controllers.WebSite.Shared;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Time;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Dashboard;

public class DashboardViewModel
{
	public int? AvgStartTime { get; set; }
	public int? AvgEndTime { get; set; }

	public int NoOfAllUsers { get; set; }
	public int NoOfActiveUsers { get; set; }
	public string[] InactiveUsers { get; set; }
	public int NoOfOutOfRangeUsers { get; set; }

	/// <summary>
	/// For example, 8 active users out of 10 gives 80.0.
	/// </summary>
	public double? PercentActiveUsers => NoOfAllUsers > 0 ? ((double)NoOfActiveUsers / NoOfAllUsers) * 100 : null;

	public DateTime[] WorkTotalDays { get; set; }
	public DateTime[] WorkFreeDays { get; set; }
	public DateTime[] WeekendDays { get; set; }

	public int NoOfWorkDaysWorked { get; set; }
	public int NoOfWorkDaysNotWorked { get; set; }
	public int NoOfWorkFreeDaysWorked { get; set; }

	public double? PercentWorkdaysWorked
	{
		get
		{
			var sum = NoOfWorkDaysWorked + NoOfWorkDaysNotWorked;

			// For example, 15 days worked and 5 not worked gives 75.0.
			return sum > 0 ? ((double)NoOfWorkDaysWorked / sum) * 100 : null;
		}
	}

	public int ExpectedUserWorkHoursInSeconds { get; set; }
	public int RequiredPresenceFromInSeconds { get; set; }
	public int RequiredPresenceToInSeconds { get; set; }
	public long? RequiredWorkTime { get; set; }
	public long? ActualWorkTime { get; set; }
	public long? ActualWorkTimeOnWorkFreeDays { get; set; }

	public double? PercentHoursWorked
	{
		get
		{
			// With no expected hours configured, the percentage is reported as a flat 100.
			if (ExpectedUserWorkHoursInSeconds <= 0)
			{
				return 100;
			}

			// The numerator also counts work done on work-free days, while RequiredWorkTime covers
			// only scheduled days, so the result can exceed 100. Lifted nullable arithmetic makes
			// it null if any operand is null.
			return RequiredWorkTime == 0 ? null : ((double?)(ActualWorkTime + ActualWorkTimeOnWorkFreeDays) / RequiredWorkTime) * 100;
		}
	}

	public UserNoOfDays[] LateArrivalDaysByUsers { get; set; }
	public UserNoOfDays[] EarlyLeaveDaysByUsers { get; set; }
	public UserNoOfDays[] WorkedLessThanRequiredTimeDaysByUsers { get; set; }

	/// <summary>
	/// These read arrays that CreateFromResult always assigns. Entries with zero days are already
	/// filtered out, so Count() gives the number of users with at least one such day.
	/// </summary>
	public int NoOfLateArrivalUsers => LateArrivalDaysByUsers.Count();
	public int NoOfLateArrivalDays => LateArrivalDaysByUsers.Sum(a => a.NoOfDays);
	public int NoOfEarlyLeaveUsers => EarlyLeaveDaysByUsers.Count();
	public int NoOfEarlyLeaveDays => EarlyLeaveDaysByUsers.Sum(a => a.NoOfDays);
	public int NoOfWorkedLessThanRequiredTimeUsers => WorkedLessThanRequiredTimeDaysByUsers.Count();
	public int NoOfWorkedLessThanRequiredTimeDays => WorkedLessThanRequiredTimeDaysByUsers.Sum(a => a.NoOfDays);

	/// <summary>
	/// These rates are relative to scheduled days that had activity. For example, 3 late days over
	/// 20 worked days gives 15.0.
	/// </summary>
	public double? PercentLateArrival => NoOfWorkDaysWorked > 0 ? (double)NoOfLateArrivalDays / NoOfWorkDaysWorked * 100 : null;
	public double? PercentEarlyLeave => NoOfWorkDaysWorked > 0 ? (double)NoOfEarlyLeaveDays / NoOfWorkDaysWorked * 100 : null;
	public double? PercentWorkedLessThanRequiredTime => NoOfWorkDaysWorked > 0 ? (double)NoOfWorkedLessThanRequiredTimeDays / NoOfWorkDaysWorked * 100 : null;

	public int? AvgDuration => RangeService.GetDuration(AvgStartTime, AvgEndTime);
	public long? DurationDiff => ActualWorkTime != null ? ActualWorkTime - ExpectedUserWorkHoursInSeconds : null;
	public long? OvertimeOnWorkDays { get; set; }
	public long? OvertimeOnWorkFreeDays { get; set; }
	/// <summary>
	/// Null unless both parts are set.
	/// </summary>
	public long? Overtime => OvertimeOnWorkDays != null && OvertimeOnWorkFreeDays != null ? OvertimeOnWorkDays + OvertimeOnWorkFreeDays : null;

	public long? TotalActive { get; set; }
	public int? AvgActive { get; set; }
	public long? TotalAway { get; set; }
	public int? AvgAway { get; set; }
	/// <summary>
	/// Away time as a share of active plus away time. For example, 3000 active and 1000 away gives
	/// 25.0.
	/// </summary>
	public double? PercentAway => TotalActive + TotalAway > 0 ? (double?)TotalAway * 100 / (TotalActive + TotalAway) : null;

	public int? TotalNoOfInteruptions { get; set; }
	public double? AvgNoOfInteruptions { get; set; }
	public UsageChartData AverageTimeChartData { get; set; }
	public TopAchiever MostOnTheJob { get; set; }
	public TopAchiever LeastAway { get; set; }
	public TopAchiever EarliestPerson { get; set; }
	public TopAchiever LatestToGoHome { get; set; }

	public static DashboardViewModel CreateFromResult(
		Date from,
		Date to,
		Dictionary<ServerUser, DayWorkSummary[]> dayWorkSummaries,
		double? expectedUserWorkHours,
		int requiredPresenceFromInSeconds,
		int requiredPresenceToInSeconds,
		DayStartShift shiftDayStart,
		RangeService rangeService,
		Dictionary<int, Tuple<int, int>> expectedPresenceByUser
	)
	{
		var workTotalDays = rangeService.GetWorkDays(from, to);
		// Flattened across users, so day counts and totals below ignore who the day belongs to.
		var summaries = dayWorkSummaries.SelectMany(a => a.Value).ToArray();

		// Three views of the days: any day with activity, scheduled days with activity, and
		// unscheduled days with activity.
		var allActiveSummaries = summaries.Where(a => a.ActiveTime > TimeSpanSeconds.Zero).ToArray();
		var allWorkedSummaries = summaries.Where(a => a.ShouldBeAtWork && a.ActiveTime > TimeSpanSeconds.Zero).ToArray();
		var allWorkFreeSummaries = summaries.Where(a => a.ShouldBeAtWork == false && a.ActiveTime > TimeSpanSeconds.Zero).ToArray();

		// For example, 7.5 hours becomes 27000 seconds. A missing value becomes 0, which makes
		// PercentHoursWorked report 100.
		var expectedUserWorkHoursInSeconds = expectedUserWorkHours.HasValue ? Convert.ToInt32(TimeSpan.FromHours(expectedUserWorkHours.Value).TotalSeconds) : 0;

		var noOfWorkDaysWorked = allWorkedSummaries.Length;
		var noOfWorkFreeDaysWorked = allWorkFreeSummaries.Length;
		var noOfUsersActive = dayWorkSummaries.Count(a => a.Value.Any(a => a.ActiveTime > TimeSpanSeconds.Zero));
		var noOfUsers = dayWorkSummaries.Count;
		// All() is true for an empty array, so a user with no summaries counts as out of range.
		var noOfUsersOutOfRange = dayWorkSummaries.Count(a => a.Value.All(c => c.IsAfterFirstActivityTime == false));
		// InactiveUsers holds users whose every day is past their first activity time yet has no
		// activity. The average start and end are taken over all active days of all users, in the
		// shifted-day frame. Required and actual work time sum only scheduled days; work on
		// work-free days is summed separately.
		var viewModel = new DashboardViewModel
		{
			WorkTotalDays = workTotalDays,
			WorkFreeDays = rangeService.GetWorkFreeDays(from, to),
			WeekendDays = rangeService.GetWeekendDays(from, to),
			NoOfAllUsers = noOfUsers,
			NoOfActiveUsers = noOfUsersActive,
			InactiveUsers = dayWorkSummaries.Where(a => a.Value.All(a => a.IsAfterFirstActivityTime && a.ActiveTime == TimeSpanSeconds.Zero)).Select(a => a.Key.DisplayName).ToArray(),
			NoOfOutOfRangeUsers = noOfUsersOutOfRange,
			AvgStartTime = allActiveSummaries.Any() ? ((int)new TimeSpanSeconds((long)allActiveSummaries.Select(a => (long)a.ActiveStart!.Value.StartTimeToElapsedSinceDayStart(shiftDayStart)).Average()).ElapsedSinceDayStartToStartTime(shiftDayStart).ToTimeSpanSeconds()) : null,
			AvgEndTime = allActiveSummaries.Any() ? ((int)new TimeSpanSeconds((long)allActiveSummaries.Select(a => (long)a.ActiveEnd!.Value.EndTimeToElapsedSinceDayStart(shiftDayStart)).Average()).ElapsedSinceDayStartToEndTime(shiftDayStart).ToTimeSpanSeconds()) : null,
			ExpectedUserWorkHoursInSeconds = expectedUserWorkHoursInSeconds,
			RequiredPresenceFromInSeconds = requiredPresenceFromInSeconds,
			RequiredPresenceToInSeconds = requiredPresenceToInSeconds,
			RequiredWorkTime = summaries.Where(a => a.ShouldBeAtWork).Sum(a => (long)a.ExpectedWorkTime),
			ActualWorkTime = summaries.Where(a => a.ShouldBeAtWork).Sum(a => (long)a.WorkTime),
			ActualWorkTimeOnWorkFreeDays = summaries.Where(a => a.ShouldBeAtWork == false).Sum(a => (long)a.WorkTime),
		};

		// Scheduled days after today are not yet counted as missed.
		var today = DateOnly.FromDateTime(DateTime.Today);

		viewModel.NoOfWorkDaysWorked = noOfWorkDaysWorked;
		viewModel.NoOfWorkDaysNotWorked = summaries.Count(a => a.Date <= today && a.ShouldBeAtWork && a.ActiveTime == TimeSpanSeconds.Zero);
		viewModel.NoOfWorkFreeDaysWorked = allWorkFreeSummaries.Length;

		// Required presence start comes from CustomWorkTimeSettingsHelper, which also receives
		// expectedPresenceByUser. A day is late when its elapsed start exceeds that start minus
		// the day-start offset. For example, with a zero offset and a required start of 32400
		// (9:00), an elapsed start of 33300 counts as late. Users with no late days are dropped,
		// and the most frequent come first.
		viewModel.LateArrivalDaysByUsers = dayWorkSummaries
			.Select(a =>
			{
				var userRequiredFromTo = CustomWorkTimeSettingsHelper.GetRequiredPresenceForUser(
					a.Key.UserId,
					requiredPresenceFromInSeconds,
					requiredPresenceToInSeconds,
					expectedPresenceByUser
				);

				return new UserNoOfDays
				{
					Name = a.Key.DisplayName,
					NoOfDays = a.Value.Count(c =>
						c.ShouldBeAtWork &&
						c.ActiveTime > TimeSpanSeconds.Zero &&
						(int)c.ActiveStart!.Value.StartTimeToElapsedSinceDayStart(shiftDayStart) > (userRequiredFromTo.Item1 - (int)shiftDayStart.DayStartTime().ToTimeSpanSeconds())
					),
				};
			})
			.Where(a => a.NoOfDays > 0)
			.OrderByDescending(a => a.NoOfDays)
			.ToArray();

		// Mirrors the late-arrival list: a day counts when its elapsed end falls before the user's
		// required end in the shifted frame.
		viewModel.EarlyLeaveDaysByUsers = dayWorkSummaries
			.Select(a =>
			{
				var userRequiredFromTo = CustomWorkTimeSettingsHelper.GetRequiredPresenceForUser(
					a.Key.UserId,
					requiredPresenceFromInSeconds,
					requiredPresenceToInSeconds,
					expectedPresenceByUser
				);
				
				return new UserNoOfDays
				{
					Name = a.Key.DisplayName,
					NoOfDays = a.Value.Count(c =>
						c.ShouldBeAtWork &&
						c.ActiveTime > TimeSpanSeconds.Zero &&
						(int)c.ActiveEnd!.Value.EndTimeToElapsedSinceDayStart(shiftDayStart) < (userRequiredFromTo.Item2 - (int)shiftDayStart.DayStartTime().ToTimeSpanSeconds())
					),
				};
			})
			.Where(a => a.NoOfDays > 0)
			.OrderByDescending(a => a.NoOfDays)
			.ToArray();

		// Custom presence settings are not used here. The span from the first active start to the
		// last active end is compared with the day's ExpectedWorkTime, and a missing start or end
		// falls back to its default value.
		viewModel.WorkedLessThanRequiredTimeDaysByUsers = dayWorkSummaries
			.Select(a => new UserNoOfDays
			{
				Name = a.Key.DisplayName,
				NoOfDays = a.Value.Count(c =>
					c.ShouldBeAtWork &&
					c.ActiveTime > TimeSpanSeconds.Zero &&
					(RangeService.GetDuration((TimeSpan)c.ActiveStart.GetValueOrDefault().ToTimeSpanSeconds(), (TimeSpan)c.ActiveEnd.GetValueOrDefault().ToTimeSpanSeconds()) < (int)c.ExpectedWorkTime)
				),
			})
			.Where(a => a.NoOfDays > 0)
			.OrderByDescending(a => a.NoOfDays)
			.ToArray();

		// Workday overtime comes from each summary's own Overtime. All work done on active
		// work-free days counts as overtime.
		viewModel.OvertimeOnWorkDays = summaries.Where(a => a.ShouldBeAtWork).Sum(a => (long)a.Overtime);
		viewModel.OvertimeOnWorkFreeDays = allWorkFreeSummaries.Sum(a => (long)a.WorkTime);

		viewModel.TotalActive = summaries.Sum(a => (long)a.ActiveTime);

		var daysWorkedCount = noOfWorkDaysWorked + noOfWorkFreeDaysWorked;
		// Sums include every day, but the divisor is only days with activity. With zero such days,
		// the average is 0 rather than null.
		viewModel.AvgActive = daysWorkedCount == 0 ? 0 : (int)(summaries.Sum(a => (long)a.ActiveTime) / daysWorkedCount);
		viewModel.TotalAway = summaries.Sum(a => (long)a.AwayTime);
		viewModel.AvgAway = daysWorkedCount == 0 ? 0 : (int)(summaries.Sum(a => (long)a.AwayTime) / daysWorkedCount);
		// Each gap between active intervals counts as one interruption, so 3 intervals give 2.
		viewModel.TotalNoOfInteruptions = summaries.Sum(a => a.ActiveTimes.Length > 1 ? a.ActiveTimes.Length - 1 : 0);
		viewModel.AvgNoOfInteruptions = daysWorkedCount != 0 ? (double)viewModel.TotalNoOfInteruptions.Value / daysWorkedCount : 0;

		// Must run after AvgStartTime and AvgEndTime are set, because it reads them.
		viewModel.AverageTimeChartData = UsageChartData.CreateFromResultForWorkSummary(dayWorkSummaries, shiftDayStart, viewModel.AvgStartTime, viewModel.AvgEndTime);

		// Runs last; it fills only the four leader fields.
		SetTopAchievers(viewModel, dayWorkSummaries, shiftDayStart);

		return viewModel;
	}

	/// <summary>
	/// Every leader considers only scheduled days with activity. Users without such days get a null
	/// value and are filtered out. When no user qualifies, MaxBy or MinBy returns null and the
	/// field stays unset. Ties go to the first user in dictionary order.
	/// </summary>
	private static void SetTopAchievers(DashboardViewModel viewModel, Dictionary<ServerUser, DayWorkSummary[]> dayWorkSummaries, DayStartShift shiftDayStart)
	{
		viewModel.MostOnTheJob = dayWorkSummaries
			.Select(x =>
			{
				var validSummaries = x.Value.Where(a => a.ShouldBeAtWork && a.ActiveTime > TimeSpanSeconds.Zero).ToArray();

				return new TopAchiever
				{
					Name = x.Key.DisplayName,
					Value = validSummaries.Any() ? validSummaries.Sum(a => (long)a.WorkTime) : null,
				};
			})
			.Where(a => a.Value.HasValue)
			.MaxBy(a => a.Value);

		// The smallest total away time over qualifying days wins.
		viewModel.LeastAway = dayWorkSummaries
			.Select(x =>
			{
				var validSummaries = x.Value.Where(a => a.ShouldBeAtWork && a.ActiveTime > TimeSpanSeconds.Zero).ToArray();

				return new TopAchiever
				{
					Name = x.Key.DisplayName,
					Value = validSummaries.Any() ? validSummaries.Sum(a => (long)a.AwayTime) : null,
				};
			})
			.Where(a => a.Value.HasValue)
			.MinBy(a => a.Value);

		// Each user's end times are averaged as elapsed seconds in the shifted frame; the largest
		// average is converted back to a clock time below.
		var latestToGo = dayWorkSummaries
			.Select(x =>
			{
				var validSummaries = x.Value.Where(a => a.ShouldBeAtWork && a.ActiveTime > TimeSpanSeconds.Zero).ToArray();

				return new TopAchiever
				{
					Name = x.Key.DisplayName,
					Value = validSummaries.Any() ? (long)validSummaries.Select(a => (long)a.ActiveEnd!.Value.EndTimeToElapsedSinceDayStart(shiftDayStart)).Average() : null,
				};
			})
			.Where(a => a.Value.HasValue)
			.MaxBy(a => a.Value);

		if (latestToGo != null)
		{
			viewModel.LatestToGoHome = new TopAchiever
			{
				Name = latestToGo.Name,
				Value = (long)new TimeSpanSeconds(latestToGo.Value.Value).ElapsedSinceDayStartToEndTime(shiftDayStart).ToTimeSpanSeconds(),
			};
		}

		// Same as the latest-to-go calculation, but with start times; the smallest average wins.
		var earliestOne = dayWorkSummaries
			.Select(x =>
			{
				var validSummaries = x.Value.Where(a => a.ShouldBeAtWork && a.ActiveTime > TimeSpanSeconds.Zero).ToArray();

				return new TopAchiever
				{
					Name = x.Key.DisplayName,
					Value = validSummaries.Any() ? (long)validSummaries.Select(a => (long)a.ActiveStart!.Value.StartTimeToElapsedSinceDayStart(shiftDayStart)).Average() : null,
				};
			})
			.Where(a => a.Value.HasValue)
			.MinBy(a => a.Value);

		if (earliestOne != null)
		{
			viewModel.EarliestPerson = new TopAchiever
			{
				Name = earliestOne.Name,
				Value = (long)new TimeSpanSeconds(earliestOne.Value.Value).ElapsedSinceDayStartToStartTime(shiftDayStart).ToTimeSpanSeconds(),
			};
		}
	}
}

/*
 * Serves two authorized GET endpoints that compare users' average start and end of active time per
 * day with configured work-time expectations. Each endpoint takes one settings snapshot. It turns
 * required-presence bounds into seconds shifted by the day-start shift, and expected work hours
 * into seconds, but only when each feature is enabled. It then fetches the active-days report and
 * hands everything to a view model factory. The details endpoint also loads a range service, the
 * users owning the query's timelines and the work-free days, so it can emit one row for every
 * selected calendar date, including dates without activity.
 */
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Dashboard;
using Oblatix.ManicTime.Server.Controllers.WebSite.Shared;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Server.WorkFreeDays;
using Oblatix.ManicTime.Server.WorkFreeDays.Models;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DayStartShifting;
using Oblatix.ManicTime.Shared.Reporting;
using Oblatix.ManicTime.Shared.Reporting.CommonQueries;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries.ActiveTime;
using Oblatix.ManicTime.Shared.Time;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.StartEnd;

[Route("ui-api/analytics/startEnd")]
public class StartEndController : Controller
{
	private readonly AnalyticsService _analyticsService;
	private readonly RangeServiceProvider _rangeServiceProvider;
	private readonly GlobalAppSettings _globalAppSettings;
	private readonly WorkFreeDaysService _workFreeDaysService;
	private readonly ActiveDaysReport _activeDaysReport;

	public StartEndController(ActiveDaysReport activeDaysReport, AnalyticsService analyticsService, RangeServiceProvider rangeServiceProvider,
		GlobalAppSettings globalAppSettings, WorkFreeDaysService workFreeDaysService)
	{
		_activeDaysReport = activeDaysReport;
		_analyticsService = analyticsService;
		_rangeServiceProvider = rangeServiceProvider;
		_globalAppSettings = globalAppSettings;
		_workFreeDaysService = workFreeDaysService;
	}

	/// <summary>
	/// Summary endpoint: groupBy is passed both to the report and to the view model, so the two
	/// must agree on how results are grouped.
	/// </summary>
	[Authorize]
	[HttpGet]
	[Route("")]
	public async Task<object> Get(string from, string to, int? teamId, string[] userIds, int groupBy, string daysOfWeek, string hoursOfDay, CancellationToken cancellationToken)
	{
		// All settings below are read from this single snapshot, so presence bounds, expected
		// hours and day-start shift stay consistent within one request.
		IGlobalAppSettingsSnapshot settingsSnapshot = _globalAppSettings.GetSnapshot();
		RequiredPresenceSettings workTimeRequiredPresence = settingsSnapshot.GetWorkTimeRequiredPresence();
		ExpectedWorkHoursSettings expectedWorkHours = settingsSnapshot.GetWorkTimeExpectedWorkHours();
		DayStartShift dayStartShift = settingsSnapshot.GetDayStartShift();
		bool requiredPresenceEnabled = workTimeRequiredPresence.Enabled;
		ActiveDaysResult result = await _activeDaysReport.GetAsync(from, to, teamId, userIds, groupBy, daysOfWeek, hoursOfDay, cancellationToken);
		Dictionary<int, Tuple<int, int>> expectedPresenceByUser = CustomWorkTimeSettingsHelper.GetExpectedPresenceByUser(settingsSnapshot);
		Dictionary<int, int> expectedWorkHoursByUser = CustomWorkTimeSettingsHelper.GetExpectedWorkHoursByUser(settingsSnapshot);
		// A disabled feature passes null rather than a number, so its bounds or expected hours are
		// absent instead of zero.
		return StartEndViewModel.CreateFromResult(result,
			requiredPresenceEnabled
				? workTimeRequiredPresence.StartTimeOfDay.StartTimeSpanToSecondsWithDayStartShift(dayStartShift)
				: null,
			requiredPresenceEnabled
				? workTimeRequiredPresence.EndTimeOfDay.EndTimeSpanToSecondsWithDayStartShift(dayStartShift)
				: null,
			expectedWorkHours.Enabled
				? expectedWorkHours.Hours.ExpectedWorkHoursToSeconds()
				: null, groupBy, expectedPresenceByUser, expectedWorkHoursByUser);
	}

	[Authorize]
	[HttpGet]
	[Route("details")]
	public async Task<object> Details(string from, string to, int? teamId, string[] userIds, int groupBy, string daysOfWeek, string hoursOfDay, CancellationToken cancellationToken)
	{
		IGlobalAppSettingsSnapshot settingsSnapshot = _globalAppSettings.GetSnapshot();
		RequiredPresenceSettings workTimeRequiredPresence = settingsSnapshot.GetWorkTimeRequiredPresence();
		ExpectedWorkHoursSettings expectedWorkHours = settingsSnapshot.GetWorkTimeExpectedWorkHours();
		DayStartShift dayStartShift = settingsSnapshot.GetDayStartShift();
		bool requiredPresenceEnabled = workTimeRequiredPresence.Enabled;
		// The parsed days decide which calendar dates get a row; the raw string is still passed to
		// the report separately.
		DayOfWeek[] parsedDaysOfWeek = AnalyticsService.ParseDaysOfWeek(daysOfWeek);
		ReportGroupType[] groups = _analyticsService.GetActiveTimeReportGroupTypes();
		// This query is used only to learn which users own timelines; those distinct ids, not the
		// requested userIds, decide the single-user cases in the view model, e.g. a team whose
		// timelines all belong to one user gets that user's custom expectations.
		CommonReportQuery query = await _analyticsService.CreateReportQueryAsync(groups, teamId, userIds, cancellationToken);
		int[] timelineUserIds = query.Timelines
			.Select(a => a.Owner.UserId)
			.Distinct().ToArray();
		ActiveDaysResult result = await _activeDaysReport.GetAsync(from, to, teamId, userIds, groupBy, daysOfWeek, hoursOfDay, cancellationToken);
		RangeService rangeService = await _rangeServiceProvider.CreateAsync(cancellationToken);
		Dictionary<int, Tuple<int, int>> expectedPresenceByUser = CustomWorkTimeSettingsHelper.GetExpectedPresenceByUser(settingsSnapshot);
		Dictionary<int, int> expectedWorkHoursByUser = CustomWorkTimeSettingsHelper.GetExpectedWorkHoursByUser(settingsSnapshot);
		WorkFreeDay[] workFreeDays = await _workFreeDaysService.GetAsync(cancellationToken);
		return StartEndDetailsViewModel.CreateFromResult(result,
			expectedWorkHours.Enabled
				? expectedWorkHours.Hours.ExpectedWorkHoursToSeconds()
				: null, parsedDaysOfWeek,
			requiredPresenceEnabled
				? workTimeRequiredPresence.StartTimeOfDay.StartTimeSpanToSecondsWithDayStartShift(dayStartShift)
				: null,
			requiredPresenceEnabled
				? workTimeRequiredPresence.EndTimeOfDay.EndTimeSpanToSecondsWithDayStartShift(dayStartShift)
				: null,
			rangeService, timelineUserIds, expectedPresenceByUser, expectedWorkHoursByUser, workFreeDays);
	}
}

public class StartEndDetailsItemViewModel
{
	public DateTime Date
	{
		get;
		set;
	}

	public WorkFreeDayViewModel? WorkFreeDay
	{
		get;
		set;
	}

	/// <summary>
	/// Derived rather than stored, so setting WorkFreeDay is the only way to change it.
	/// </summary>
	public bool IsWorkFreeDay => WorkFreeDay != null;

	/// <summary>
	/// If true, it is weekend in company calendar
	/// </summary>
	public bool IsWeekend
	{
		get;
		set;
	}

	/// <summary>
	/// Day time (number of seconds since midnight). Null if no work has been done.
	/// </summary>
	public int? StartTime
	{
		get;
		set;
	}

	/// <summary>
	/// Day time (number of seconds since midnight). Null if no work has been done.
	/// </summary>
	public int? EndTime
	{
		get;
		set;
	}

	/// <summary>
	/// Duration in seconds for the active time
	/// </summary>
	public int? AverageActiveTime
	{
		get;
		set;
	}

	/// <summary>
	/// Duration in seconds
	/// </summary>
	public int? Duration
	{
		get;
		set;
	}

	/// <summary>
	/// Duration in seconds
	/// </summary>
	public int? ExpectedDuration
	{
		get;
		set;
	}

	/// <summary>
	/// Difference in duration. Duration - ExpectedDuration.
	/// Signed duration in seconds.
	/// </summary>
	public int? DurationDiff
	{
		get;
		set;
	}

	/// <summary>
	/// Day time (number of seconds since midnight). Null if no work has been done.
	/// </summary>
	public int? ExpectedStartTime
	{
		get;
		set;
	}

	/// <summary>
	/// Day time (number of seconds since midnight). Null if no work has been done.
	/// </summary>
	public int? ExpectedEndTime
	{
		get;
		set;
	}
}

/// <summary>
/// Pairs a header built from the whole result with one row per selected date, sorted by date.
/// </summary>
public class StartEndDetailsViewModel
{
	public StartEndHeaderViewModel Header
	{
		get;
		set;
	}

	public StartEndDetailsItemViewModel[] Items
	{
		get;
		set;
	}

	public static StartEndDetailsViewModel CreateFromResult(ActiveDaysResult result, int? expectedUserWorkInSeconds, DayOfWeek[] daysOfWeek, int? requiredPresenceFrom, int? requiredPresenceTo, RangeService rangeService,
		int[] userIds, Dictionary<int, Tuple<int, int>> expectedPresenceByUser, Dictionary<int, int> expectedUserWorkHoursByUser, WorkFreeDay[] workFreeDays)
	{
		// A day's duration is the span between its average start and average end seconds as
		// computed by RangeService.GetDuration, with a null result counted as 0.
		Func<GetActiveTimeDay, int> getActiveDayDuration = a => RangeService.GetDuration(Convert.ToInt32(a.ActiveAverageStartTime.TotalSeconds), Convert.ToInt32(a.ActiveAverageEndTime.TotalSeconds)) ?? 0;
		// Every date from FromDate through ToDate is kept when daysOfWeek is null; otherwise only
		// matching weekdays stay, e.g. a full week with Monday and Friday requested yields two
		// dates.
		Date[] dates = result.FromDate.Through(result.ToDate).Where(a => daysOfWeek == null || daysOfWeek.Any(c => c == a.DayOfWeek)).ToArray();
		StartEndDetailsItemViewModel[] items = dates.Select(thisDate =>
		{
			// Single() throws unless the report returned exactly one group, so this factory relies
			// on an ungrouped result.
			ActiveDaysGroupViewModel activeDaysGroup = result.Groups.Single();
			// A date absent from the report yields null here; two entries for the same date would
			// make SingleOrDefault throw.
			GetActiveTimeDay? thisDay = activeDaysGroup.ActiveDays.SingleOrDefault(id => id.Day == thisDate);
			int? duration = thisDay == null
				? null
				: getActiveDayDuration(thisDay);
			// With exactly one timeline user, that user's custom expected seconds win; otherwise,
			// or when the helper returns null, the global expected seconds apply.
			int? expectedDuration = (userIds.Length == 1 ? CustomWorkTimeSettingsHelper.GetExpectedDurationForUser(userIds[0], expectedUserWorkHoursByUser) : null) ?? expectedUserWorkInSeconds;
			// DurationDiff on a work day is duration minus expected, e.g. 30600 worked against
			// 28800 expected gives 1800; on a non-work day the whole duration counts as surplus.
			// With no activity the duration is null, so the lifted arithmetic keeps the diff null
			// too.
			StartEndDetailsItemViewModel dayItem = new()
			{
				Date = thisDate.StartDateTime(),
				WorkFreeDay = WorkFreeDayViewModel.Create(workFreeDays.FirstOrDefault(b => b.Date == thisDate.ToDateOnly())),
				IsWeekend = rangeService.IsWeekend(thisDate),
				Duration = duration,
				DurationDiff = expectedDuration is null
					? null
					: rangeService.IsWorkDay(thisDate)
						? duration - expectedDuration
						: duration
			};

			// Days without activity return here with only date, work-free, weekend, Duration and
			// DurationDiff filled; start, end and expected values stay null.
			if (thisDay == null)
			{
				return dayItem;
			}

			// ExpectedDuration is shown only for a single user, although DurationDiff above also
			// uses the global expected value when several users are in scope.
			dayItem.ExpectedDuration = userIds.Length == 1
				? expectedDuration
				: null;
			(int? expectedStartTime, int? expectedEndTime) = userIds.Length == 1
				? CustomWorkTimeSettingsHelper.GetRequiredPresenceForUser(userIds[0], requiredPresenceFrom, requiredPresenceTo, expectedPresenceByUser)
				: new (null, null);
			// Convert.ToInt32 rounds the double seconds to the nearest integer, with halves going
			// to the even value.
			dayItem.StartTime = Convert.ToInt32(thisDay.ActiveAverageStartTime.TotalSeconds);
			dayItem.EndTime = Convert.ToInt32(thisDay.ActiveAverageEndTime.TotalSeconds);
			dayItem.AverageActiveTime = Convert.ToInt32(thisDay.ActiveTotalTime.TotalSeconds);
			dayItem.ExpectedStartTime = expectedStartTime;
			dayItem.ExpectedEndTime = expectedEndTime;

			return dayItem;
		}).OrderBy(a => a.Date).ToArray();
		// The header receives the timeline user ids and the unshifted-by-user global values, and
		// resolves per-user overrides itself.
		StartEndHeaderViewModel header = StartEndHeaderViewModel.CreateFromResult(result, requiredPresenceFrom, requiredPresenceTo, expectedUserWorkInSeconds, userIds, expectedUserWorkHoursByUser, expectedPresenceByUser);
		return new StartEndDetailsViewModel { Header = header, Items = items };
	}
}

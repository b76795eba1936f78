/*
 * Works out, for each group of people, which report days they were active on, their average start
 * and end times and which work days they missed. GetAsync reads the day work summaries of the
 * timelines the caller may view, clips their active times to the asked hours, merges them per user
 * and per user device, and builds groups by the asked unit. CreateGroup then turns each group's
 * members into per-day totals and absent days. Timelines only feed the first activity date, and
 * leave days only decide which missed work days are not counted as absent.
 */
using Oblatix.ManicTime.Server.Controllers.WebSite.Personal.Dashboard;
using Oblatix.ManicTime.Server.Controllers.WebSite.Shared;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.Reporting.ReportQueries.GroupWork;
using Oblatix.ManicTime.Server.Reporting.ReportQueries.Work;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DayStartShifting;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries.ActiveTime;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Time;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.Diagnostics;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Dashboard;

/// <summary>
/// The days users were active on, by group (<see cref="ActiveDaysResult"/>): a person, a person's device, a team or
/// everyone (<see cref="GroupByUnit"/>), from the day work summaries of the timelines the current user may view,
/// kept to the days of the week and the hours of the day asked for.
/// </summary>
public class ActiveDaysReport
{
	private readonly ControllerTimelineFilterFactory _controllerTimelineFilterFactory;
	private readonly DayWorkSummaryReader _dayWorkSummaryReader;
	private readonly ITimelineService _timelineService;
	private readonly IUserDatabase _userDatabase;
	private readonly TeamDatabase _teamDatabase;
	private readonly TimelinesViewHelper _timelinesViewHelper;
	private readonly TimelineEnvironmentDatabase _timelineEnvironmentDatabase;
	private readonly RangeServiceProvider _rangeServiceProvider;
	private readonly GlobalAppSettings _appSettings;
	private readonly LeaveService _leaveService;

	public ActiveDaysReport(
		ControllerTimelineFilterFactory controllerTimelineFilterFactory,
		DayWorkSummaryReader dayWorkSummaryReader,
		ITimelineService timelineService,
		IUserDatabase userDatabase,
		TeamDatabase teamDatabase,
		TimelinesViewHelper timelinesViewHelper,
		TimelineEnvironmentDatabase timelineEnvironmentDatabase,
		RangeServiceProvider rangeServiceProvider,
		GlobalAppSettings appSettings,
		LeaveService leaveService)
	{
		_controllerTimelineFilterFactory = controllerTimelineFilterFactory;
		_dayWorkSummaryReader = dayWorkSummaryReader;
		_timelineService = timelineService;
		_userDatabase = userDatabase;
		_teamDatabase = teamDatabase;
		_timelinesViewHelper = timelinesViewHelper;
		_timelineEnvironmentDatabase = timelineEnvironmentDatabase;
		_rangeServiceProvider = rangeServiceProvider;
		_appSettings = appSettings;
		_leaveService = leaveService;
	}

	/// <summary>
	/// groupBy is read as a GroupByUnit, and any other value throws ArgumentException. daysOfWeek
	/// and hoursOfDay go through the AnalyticsService parsers, where a null result means no
	/// restriction on days or hours.
	/// </summary>
	public async Task<ActiveDaysResult> GetAsync(string from, string to, int? teamId, string[] userIds, int groupBy, string daysOfWeek, string hoursOfDay, CancellationToken cancellationToken)
	{
		using (Profiler.Task("ActiveDaysReport.GetAsync"))
		{
			var fromDate = from.ToDate();
			var toDate = to.ToDate();
			var parsedDaysOfWeek = AnalyticsService.ParseDaysOfWeek(daysOfWeek);
			var hoursRange = AnalyticsService.ParseHoursOfDayRange(hoursOfDay);

			// One filter narrows both the timeline list and the summary query, so every group and
			// its timelines come from the same set the caller may view.
			var filter = await _controllerTimelineFilterFactory.CreateTimelineFilterAsync(Operation.ViewTimelines, teamId, userIds, cancellationToken).ConfigureAwait(false);
			var timelines = (await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false)).Where(filter).ToArray();

			var summariesByUserEnvironment = await _dayWorkSummaryReader.GetAsync(
				DayWorkSummaryQuery.GroupByUserEnvironment(fromDate.ToDateOnly(), toDate.ToDateOnly(), false) with { Filter = filter },
				cancellationToken).ConfigureAwait(false);

			var settings = _appSettings.GetSnapshot();
			var dayStartShift = settings.GetDayStartShift();
			var workTimeEqualsActiveTime = settings.GetWorkTimeActiveTime().Source != ActiveTimeSource.AverageStartEndTime;
			var rangeService = await _rangeServiceProvider.CreateAsync(cancellationToken).ConfigureAwait(false);

			// Each summary is clipped to the hours range before the summaries of a date are merged
			// into one, so the merge sees only the clipped intervals.
			GroupDayWorkSummary[] Merge(IEnumerable<DayWorkSummary> summaries) => summaries
				.Select(a => hoursRange == null ? a : a with { ActiveTimes = ClipToHours(a.ActiveTimes, hoursRange[0], hoursRange[1]) })
				.GroupBy(a => a.Date)
				.Select(a => GroupDayWorkSummary.CreateMerged(a, dayStartShift, workTimeEqualsActiveTime))
				.ToArray();

			var byUserEnvironment = summariesByUserEnvironment.ToDictionary(a => a.Key, a => Merge(a.Value));
			// A user's devices are merged together per date, so a person active on two computers
			// on one day gets a single summary for that day.
			var byUser = summariesByUserEnvironment.GroupBy(a => a.Key.UserId).ToDictionary(a => a.Key, a => Merge(a.SelectMany(c => c.Value)));

			// A group: its id and name, and the day summaries of each of its members (user, summaries).
			var groups = new List<(string GroupId, string GroupName, (int UserId, GroupDayWorkSummary[] Summaries)[] Members, Timeline[] Timelines)>();
			switch ((GroupByUnit)groupBy)
			{
				case GroupByUnit.Person:
				{
					// The indexing needs every summarized user to be in the user database, or it
					// throws KeyNotFoundException.
					var users = (await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false)).ToDictionary(a => a.UserId);
					groups.AddRange(byUser.Select(a => (a.Key.ToString(), users[a.Key].DisplayName, new[] { (a.Key, a.Value) }, timelines.Where(c => c.OwnerId == a.Key).ToArray())));
					break;
				}
				case GroupByUnit.PersonDevice:
				{
					var users = (await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false)).ToDictionary(a => a.UserId);
					var appEnvironment = settings.GetEnvironment();
					var environments = (await _timelineEnvironmentDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false)).ToDictionary(a => a.Environment.EnvironmentId);
					groups.AddRange(byUserEnvironment.Select(a => (
						TimelineDevice.CreateId(a.Key.UserId, a.Key.EnvironmentId),
						TimelineDevice.CreateName(
							_timelinesViewHelper.GetDeviceName(a.Key.EnvironmentId, appEnvironment.EnvironmentId, () => a.Key.EnvironmentId == null ? null : environments.GetValueOrDefault(a.Key.EnvironmentId)?.DeviceDisplayName),
							users[a.Key.UserId].DisplayName),
						new[] { (a.Key.UserId, a.Value) },
						timelines.Where(c => c.OwnerId == a.Key.UserId && c.EnvironmentId == a.Key.EnvironmentId).ToArray())));
					break;
				}
				case GroupByUnit.Team:
				{
					var teams = await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
					foreach (var team in teams)
					{
						// A team member with no environment stands for all of the user's devices,
						// and one with an environment stands for just that device. Members with no
						// summaries in the filtered data are dropped, and a team left with none is
						// skipped, so teams outside the filter do not appear.
						var members = team.Members
							.Select(a => (a.UserId, Summaries: a.EnvironmentId == null ? byUser.GetValueOrDefault(a.UserId) : byUserEnvironment.GetValueOrDefault(new UserEnvironment(a.UserId, a.EnvironmentId))))
							.Where(a => a.Summaries != null)
							.Select(a => (a.UserId, a.Summaries!))
							.ToArray();
						if (members.Length == 0)
						{
							continue;
						}

						// The team's timelines are matched by the same member rule: the owner must
						// be a member, and the environment must match unless the member has none.
						groups.Add((team.TeamId.ToString(), team.Name, members,
							timelines.Where(c => team.Members.Any(m => m.UserId == c.OwnerId && (m.EnvironmentId == null || m.EnvironmentId == c.EnvironmentId))).ToArray()));
					}

					break;
				}
				case GroupByUnit.Global:
					if (byUser.Count > 0)
					{
						// The everyone group has a null id and one member for each user with
						// summaries; nothing is added when no user has any.
						groups.Add((null!, "All", byUser.Select(a => (a.Key, a.Value)).ToArray(), timelines));
					}

					break;
				default:
					throw new ArgumentException($"Invalid group by: {groupBy}");
			}

			// The report days are the days from fromDate through toDate whose weekday is among the
			// asked ones.
			var dates = fromDate.Through(toDate).Where(a => parsedDaysOfWeek == null || parsedDaysOfWeek.Contains(a.DayOfWeek)).ToArray();
			// Each leave is expanded into every day it covers, per user, so that a member's leave
			// on a given date is a set lookup.
			var leaveDaysByUser = (await _leaveService.GetAsync(new LeaveQuery(null, fromDate.ToDateOnly(), toDate.ToDateOnly()), cancellationToken).ConfigureAwait(false))
				.GroupBy(a => a.UserId)
				.ToDictionary(a => a.Key, a => a.SelectMany(c => c.From.Through(c.To)).ToHashSet());

			return new ActiveDaysResult
			{
				FromDate = fromDate,
				ToDate = toDate,
				Groups = groups.Select(a => CreateGroup(a.GroupId, a.GroupName, a.Members, a.Timelines, dates, rangeService, leaveDaysByUser)).ToArray()
			};
		}
	}

	private static ActiveDaysGroupViewModel CreateGroup(string groupId, string groupName, (int UserId, GroupDayWorkSummary[] Summaries)[] members, Timeline[] timelines, Date[] dates, RangeService rangeService, Dictionary<int, HashSet<DateOnly>> leaveDaysByUser)
	{
		var activeDays = dates
			.Select(date =>
			{
				// A member counts on a date only with a summary for that date and active time
				// above zero; days with no such member return null and are left out.
				var active = members
					.Select(a => (a.UserId, Summary: a.Summaries.FirstOrDefault(c => c.Date == date.ToDateOnly())))
					.Where(a => a.Summary != null && a.Summary.ActiveTime > TimeSpanSeconds.Zero)
					.ToArray();
				if (active.Length == 0)
				{
					return null;
				}

				// The times are plain averages of the members' seconds since midnight, truncated:
				// members starting at 08:00 (28800) and 09:00 (32400) give 30600, which is 08:30.
				// AwayCount adds, per member, the gaps between their active intervals, so three
				// intervals count as two. Distinct is there because a team can list the same user
				// once per device.
				return new GetActiveTimeDay
				{
					Day = date,
					ActiveAverageStartTime = TimeSpan.FromSeconds((long)active.Average(a => a.Summary!.ActiveStart!.Value.SecondsSinceMidnight)),
					ActiveAverageEndTime = TimeSpan.FromSeconds((long)active.Average(a => a.Summary!.ActiveEnd!.Value.SecondsSinceMidnight)),
					ActiveTotalTime = TimeSpan.FromSeconds(active.Sum(a => (long)a.Summary!.ActiveTime)),
					AwayTotalTime = TimeSpan.FromSeconds(active.Sum(a => (long)a.Summary!.AwayTime)),
					AwayCount = active.Sum(a => a.Summary!.ActiveTimes.Length - 1),
					ActiveUserIds = active.Select(a => a.UserId).Distinct().ToArray()
				};
			})
			.Where(a => a != null)
			.Select(a => a!)
			.ToArray();

		// The first activity date is the earliest of the timelines' local creation dates and the
		// active days. With neither it is DateTime.MaxValue, which leaves AbsentDays empty.
		var firstActivityDate = timelines.Select(a => a.CreatedUtcTime.ToLocalTime().Date)
			.Concat(activeDays.Select(a => a.Day.StartDateTime()))
			.DefaultIfEmpty(DateTime.MaxValue)
			.Min();

		return new ActiveDaysGroupViewModel
		{
			GroupId = groupId,
			GroupName = groupName,
			FirstActivityDate = firstActivityDate,
			ActiveDays = activeDays,
			WorkedWorkDays = activeDays.Where(a => rangeService.IsWorkDay(a.Day)).ToArray(),
			AbsentDays = dates
				.Where(a => rangeService.IsWorkDay(a) && a.StartDateTime() >= firstActivityDate && a <= Date.Today && activeDays.All(c => c.Day != a)
					&& !members.All(c => leaveDaysByUser.GetValueOrDefault(c.UserId)?.Contains(a.ToDateOnly()) == true))
				.Select(a => a.StartDateTime())
				.ToArray(),
			NoOfWorkingWorkFreeDays = activeDays.Count(a => !rangeService.IsWorkDay(a.Day))
		};
	}

	/// <summary>The parts of the active times between the hours of the day <paramref name="fromHour"/> and <paramref name="toHour"/>.</summary>
	private static DayTimeInterval[] ClipToHours(DayTimeInterval[] activeTimes, int fromHour, int toHour)
	{
		// Hours become seconds since midnight: hours 8 to 17 give 28800 to 61200.
		var from = fromHour * 3600L;
		var to = toHour * 3600L;

		return activeTimes
			.SelectMany(a =>
			{
				// An interval from 23:00 to 01:00 is split into 82800–86400 and 0–3600 before
				// clamping. An end of 86400 is written back as 0, since TimeOnlySeconds has no
				// value for the end of the day. After clamping with hours 8 to 17, an interval
				// from 07:30 to 09:00 becomes 08:00 to 09:00, and intervals left empty are
				// dropped.
				var start = a.Start.SecondsSinceMidnight;
				var end = a.End.SecondsSinceMidnight;
				// An interval that ends at or before its start runs over midnight.
				return end > start
					? new[] { (Start: start, End: end) }
					: new[] { (Start: start, End: TimeOnlySeconds.SecondsPerDay), (Start: 0L, End: end) };
			})
			.Select(a => (Start: Math.Max(a.Start, from), End: Math.Min(a.End, to)))
			.Where(a => a.Start < a.End)
			.Select(a => new DayTimeInterval(new TimeOnlySeconds(a.Start), new TimeOnlySeconds(a.End == TimeOnlySeconds.SecondsPerDay ? 0 : a.End)))
			.ToArray();
	}
}

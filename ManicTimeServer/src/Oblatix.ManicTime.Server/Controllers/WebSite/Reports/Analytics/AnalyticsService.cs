using System.Globalization;
using Oblatix.ManicTime.Server.Controllers.WebSite.Shared;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Reporting;
using Oblatix.ManicTime.Shared.Reporting.CommonQueries;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries.LastActiveTime;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.Diagnostics;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics;

/// <summary>What the analytics reports ask of the web UI's request: the timelines to read.</summary>
public class AnalyticsService
{
	private readonly ControllerTimelineFilterFactory _timelineFilterFactory;
	private readonly ITimelineService _timelineService;
	private readonly IUserDatabase _userDatabase;
	private readonly TimelineEnvironmentDatabase _timelineEnvironmentDatabase;
	private readonly GlobalAppSettings _appSettings;

	public AnalyticsService(ControllerTimelineFilterFactory timelineFilterFactory, ITimelineService timelineService, IUserDatabase userDatabase,
		TimelineEnvironmentDatabase timelineEnvironmentDatabase, GlobalAppSettings appSettings)
	{
		_appSettings = appSettings;
		_timelineEnvironmentDatabase = timelineEnvironmentDatabase;
		_timelineFilterFactory = timelineFilterFactory;
		_timelineService = timelineService;
		_userDatabase = userDatabase;
	}

	/// <summary>
	/// The timelines the signed-in user may view, of the team's members when <paramref name="teamId"/> is given and of the
	/// users ("userId", "userId;environmentId", "0" for the signed-in user) when <paramref name="userIds"/> are; with their owners.
	/// </summary>
	public async Task<CommonReportTimeline[]> GetTimelinesAsync(int? teamId = null, string[]? userIds = null, CancellationToken cancellationToken = default)
	{
		using (Profiler.Task("AnalyticsService.GetTimelinesAsync"))
		{
			// Only the timelines the signed-in user may view pass this filter.
			var filter = await _timelineFilterFactory.CreateTimelineFilterAsync(Operation.ViewTimelines, teamId, userIds, cancellationToken).ConfigureAwait(false);
			var timelines = (await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false)).Where(filter).ToArray();
			// All owners are read in one query, over the distinct owner ids.
			var owners = (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(timelines.Select(a => a.OwnerId).Distinct().ToArray()), cancellationToken).ConfigureAwait(false))
				.ToDictionary(a => a.UserId);
			var environments = (await _timelineEnvironmentDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false)).ToDictionary(a => a.Environment.EnvironmentId);
			return timelines
				.Where(a => owners.ContainsKey(a.OwnerId))
				.Select(a => new CommonReportTimeline(a.TimelineKey, a.PublishKey, a.Schema.Type.Name, a.EnvironmentId, owners[a.OwnerId])
				{
					IsPrivate = a.IsTimelinePrivate(),
					DeviceName = a.GetDeviceDisplayName(a.EnvironmentId == null ? null : environments.GetValueOrDefault(a.EnvironmentId))
				})
				.ToArray();
		}
	}

	/// <summary>The timelines of the group type (<see cref="GetTimelinesAsync"/>) a report reads.</summary>
	public async Task<CommonReportQuery> CreateReportQueryAsync(ReportGroupType groupType, int? teamId, string[]? userIds, CancellationToken cancellationToken, bool includeRecentTimelines = false)
	{
		using (Profiler.Task("AnalyticsService.CreateReportQueryAsync"))
		{
			// Reports read the stored change logs, which hold every published change at once: recent timelines are always included.
			var schemaName = ReportGroupTypeMap.GetSchemaName(groupType);
			var timelines = await GetTimelinesAsync(teamId, userIds, cancellationToken).ConfigureAwait(false);
			return new CommonReportQuery(timelines.Where(a => a.SchemaName == schemaName).ToArray()) { GroupType = groupType };
		}
	}

	/// <summary>
	/// The timelines of any of the group types (<see cref="GetTimelinesAsync"/>) a report reads; without those of archived
	/// (inactive) users unless <paramref name="showInactive"/>.
	/// </summary>
	public async Task<CommonReportQuery> CreateReportQueryAsync(ReportGroupType[] groupTypes, int? teamId = null, string[]? userIds = null, CancellationToken cancellationToken = default, bool showInactive = true)
	{
		using (Profiler.Task("AnalyticsService.CreateReportQueryAsync"))
		{
			var schemaNames = groupTypes.Select(ReportGroupTypeMap.GetSchemaName).ToArray();
			var timelines = await GetTimelinesAsync(teamId, userIds, cancellationToken).ConfigureAwait(false);
			return new CommonReportQuery(timelines.Where(a => schemaNames.Contains(a.SchemaName) && (showInactive || a.Owner.ActiveStatus != ActiveStatus.NotActive)).ToArray())
			{
				// GroupType is set only when exactly one group type is asked for; with several it
				// is null.
				GroupType = groupTypes.Length == 1 ? groupTypes[0] : null
			};
		}
	}

	/// <summary>The group types whose timelines the active (work) time comes from, after the work time setting (<see cref="ActiveTimeSource"/>).</summary>
	public ReportGroupType[] GetActiveTimeReportGroupTypes()
	{
		// Any source other than Tags or Both reads computer usage and applications.
		return _appSettings.GetSnapshot().GetWorkTimeActiveTime().Source switch
		{
			ActiveTimeSource.Tags => new[] { ReportGroupType.Tag, ReportGroupType.Category },
			ActiveTimeSource.Both => new[] { ReportGroupType.ComputerUsage, ReportGroupType.Application, ReportGroupType.Tag, ReportGroupType.Category },
			_ => new[] { ReportGroupType.ComputerUsage, ReportGroupType.Application }
		};
	}

	/// <summary>The first and last active time on the query's timelines, a row a group of <paramref name="groupBy"/>.</summary>
	public GetLastActiveTimeQuery CreateGetLastActiveTimeQuery(GroupByUnit groupBy, CommonReportQuery query)
	{
		return new GetLastActiveTimeQuery(groupBy, query);
	}

	/// <summary>"1,2,5" (days of the week, Sunday 0) as days; null for none given.</summary>
	public static DayOfWeek[]? ParseDaysOfWeek(string? daysOfWeek)
	{
		return string.IsNullOrWhiteSpace(daysOfWeek)
			? null
			: daysOfWeek.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(a => (DayOfWeek)int.Parse(a.Trim(), CultureInfo.InvariantCulture)).ToArray();
	}

	/// <summary>"8,17" (from hour, to hour) as the hours it holds, [8, 9, ..., 16]; null for none given.</summary>
	public static int[]? ParseHoursOfDay(string? hoursOfDay)
	{
		var range = ParseHoursOfDayRange(hoursOfDay);
		// The end hour is excluded. "8,17" gives nine hours, 8 to 16. A reversed range such as
		// "17,8" gives no hours, not an error.
		return range == null ? null : Enumerable.Range(range[0], Math.Max(0, range[1] - range[0])).ToArray();
	}

	/// <summary>"8,17" (from hour, to hour) as [8, 17]; null for none given.</summary>
	public static int[]? ParseHoursOfDayRange(string? hoursOfDay)
	{
		if (string.IsNullOrWhiteSpace(hoursOfDay))
		{
			return null;
		}

		// A comma or a hyphen may separate the two hours, so "8-17" reads as "8,17".
		var hours = hoursOfDay.Split(new[] { ',', '-' }, StringSplitOptions.RemoveEmptyEntries).Select(a => int.Parse(a.Trim(), CultureInfo.InvariantCulture)).ToArray();
		// Anything other than exactly two numbers throws, including a lone "8" and "8,12,17".
		return hours.Length == 2 ? hours : throw new FormatException($"'{hoursOfDay}' is not a range of hours.");
	}
}

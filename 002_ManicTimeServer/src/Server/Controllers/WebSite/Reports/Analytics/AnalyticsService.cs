using Oblatix.ManicTime.Server.Controllers.WebSite.Shared;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Reporting.CommonQueries;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics;

/// <summary>What the analytics reports ask of the web UI's request: the timelines to read.</summary>
public class AnalyticsService
{
	private readonly ControllerTimelineFilterFactory _timelineFilterFactory;
	private readonly ITimelineService _timelineService;
	private readonly IUserDatabase _userDatabase;

	public AnalyticsService(ControllerTimelineFilterFactory timelineFilterFactory, ITimelineService timelineService, IUserDatabase userDatabase)
	{
		_timelineFilterFactory = timelineFilterFactory;
		_timelineService = timelineService;
		_userDatabase = userDatabase;
	}

	/// <summary>
	/// The timelines the signed-in user may view, of the team's members when <paramref name="teamId"/> is given and of the
	/// users ("userId", "userId/environmentId", "0" for the signed-in user) when <paramref name="userIds"/> are; with their owners.
	/// </summary>
	public async Task<CommonReportTimeline[]> GetTimelinesAsync(int? teamId = null, string[]? userIds = null, CancellationToken cancellationToken = default)
	{
		using (Profiler.Task("AnalyticsService.GetTimelinesAsync"))
		{
			var filter = await _timelineFilterFactory.CreateTimelineFilterAsync(Operation.ViewTimelines, teamId, userIds, cancellationToken).ConfigureAwait(false);
			var timelines = (await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false)).Where(filter).ToArray();
			var owners = (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(timelines.Select(a => a.OwnerId).Distinct().ToArray()), cancellationToken).ConfigureAwait(false))
				.ToDictionary(a => a.UserId);
			return timelines
				.Where(a => owners.ContainsKey(a.OwnerId))
				.Select(a => new CommonReportTimeline(a.TimelineKey, a.PublishKey, a.Schema.Type.Name, a.EnvironmentId, owners[a.OwnerId]))
				.ToArray();
		}
	}

	/// <summary>The days of the week of a report's filter, as their numbers separated by commas (0 Sunday to 6 Saturday); null (all days) when none is given.</summary>
	public static DayOfWeek[]? ParseDaysOfWeek(string? daysOfWeek)
	{
		if (string.IsNullOrWhiteSpace(daysOfWeek))
		{
			return null;
		}

		return daysOfWeek.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
			.Select(a => (DayOfWeek)int.Parse(a))
			.Distinct()
			.ToArray();
	}
}

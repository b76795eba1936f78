/*
 * Builds the progress of the single Activity report. Every timeline whose owner is a known user is
 * listed at 100 percent with no exception, and the report itself is marked up to date at 100
 * percent. Timelines, users and environments are each read in full and joined in memory.
 */
using Oblatix.ManicTime.Shared.Reporting.CommonQueries;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;
using Oblatix.ManicTime.Shared.Timelines.Diagnostics;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Shared.Reporting.Diagnostics;

/// <summary>
/// How far the reports have read the timelines. The one report, "Activity", is read from the timelines' change logs as they
/// are stored (<see cref="ActivityReport.IActivityReportDatabase"/>), so it has read every timeline in full.
/// </summary>
public class ReportingDiagnostics
{
	private readonly ITimelineService _timelineService;
	private readonly IUserDatabase _userDatabase;
	private readonly TimelineEnvironmentDatabase _timelineEnvironmentDatabase;

	public ReportingDiagnostics(ITimelineService timelineService, IUserDatabase userDatabase, TimelineEnvironmentDatabase timelineEnvironmentDatabase)
	{
		_timelineService = timelineService;
		_userDatabase = userDatabase;
		_timelineEnvironmentDatabase = timelineEnvironmentDatabase;
	}

	public async Task<ReportProgress[]> GetReportProgressAsync(CancellationToken cancellationToken)
	{
		var timelines = await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false);
		var users = (await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false)).ToDictionary(a => a.UserId);
		// Keyed by environment id for the device-name lookup below; a duplicate id would make
		// ToDictionary throw.
		var environments = (await _timelineEnvironmentDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false)).ToDictionary(a => a.Environment.EnvironmentId);
		// A timeline whose owner is not in the user database is left out rather than failing on
		// users[a.OwnerId]. A null environment id is not looked up, because a dictionary key
		// cannot be null. An id with no stored environment passes null to GetDeviceDisplayName.
		var progress = timelines
			.Where(a => users.ContainsKey(a.OwnerId))
			.Select(a => new TimelineReportProgress(
				new CommonReportTimeline(a.TimelineKey, a.PublishKey, a.Schema.Type.Name, a.EnvironmentId, users[a.OwnerId])
				{
					IsPrivate = a.IsTimelinePrivate(),
					DeviceName = a.GetDeviceDisplayName(a.EnvironmentId == null ? null : environments.GetValueOrDefault(a.EnvironmentId))
				}, 100, null))
			.ToArray();
		// One entry, named by the activity entity type, holding the per-timeline list.
		return new[] { new ReportProgress(ActivityValues.ActivityEntity, 100, true, null, progress) };
	}
}

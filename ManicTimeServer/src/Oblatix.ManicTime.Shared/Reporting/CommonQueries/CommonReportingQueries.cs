/*
 * Both queries read all timelines and all users, then join them in memory by owner id. A timeline
 * whose owner is missing from the user database is skipped, and a user with no timeline is left
 * out. GetDevicesAsync also reads the timeline environments to name each device. Each query is
 * timed by the Profiler under its own name.
 */
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.Diagnostics;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Shared.Reporting.CommonQueries;

/// <summary>The users and devices the reports offer to choose from: those with timelines.</summary>
public class CommonReportingQueries
{
	private readonly ITimelineService _timelineService;
	private readonly IUserDatabase _userDatabase;
	private readonly TimelineEnvironmentDatabase _timelineEnvironmentDatabase;

	public CommonReportingQueries(ITimelineService timelineService, IUserDatabase userDatabase, TimelineEnvironmentDatabase timelineEnvironmentDatabase)
	{
		_timelineService = timelineService;
		_userDatabase = userDatabase;
		_timelineEnvironmentDatabase = timelineEnvironmentDatabase;
	}

	/// <summary>The users that own timelines.</summary>
	public async Task<CommonReportUser[]> GetAllUsersWithActiveTimelinesAsync(CancellationToken cancellationToken = default)
	{
		using (Profiler.Task("CommonReportingQueries.GetAllUsersWithActiveTimelinesAsync"))
		{
			// A set of owner ids, so each user test is one lookup; an owner with several timelines
			// appears once.
			var ownerIds = (await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false)).Select(a => a.OwnerId).ToHashSet();
			// Users keep the order the database returns them in.
			return (await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false))
				.Where(a => ownerIds.Contains(a.UserId))
				.Select(CommonReportUser.Create)
				.ToArray();
		}
	}

	/// <summary>Each user's devices: the user's timelines by environment, with the device's name.</summary>
	public async Task<CommonReportDevice[]> GetDevicesAsync(CancellationToken cancellationToken = default)
	{
		using (Profiler.Task("CommonReportingQueries.GetDevicesAsync"))
		{
			var timelines = await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false);
			// ToDictionary throws on a duplicate key, so user ids, and the environment ids below,
			// must be unique.
			var users = (await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false)).ToDictionary(a => a.UserId);
			var environments = (await _timelineEnvironmentDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false))
				.ToDictionary(a => a.Environment.EnvironmentId);
			// There is one device per owner and environment pair. For example, two timelines of
			// user 7 on environment E and one on environment F give two devices. The name comes
			// from the group's first timeline. Its environment is looked up only when the
			// environment id is not null, and an id with no stored environment passes null.
			return timelines
				.Where(a => users.ContainsKey(a.OwnerId))
				.GroupBy(a => (a.OwnerId, a.EnvironmentId))
				.Select(a => new CommonReportDevice(
					a.First().GetDeviceDisplayName(a.Key.EnvironmentId == null ? null : environments.GetValueOrDefault(a.Key.EnvironmentId)),
					a.Select(b => new CommonReportTimeline(b.TimelineKey, b.PublishKey, b.Schema.Type.Name, b.EnvironmentId, users[b.OwnerId]) { IsPrivate = b.IsTimelinePrivate() }).ToArray()))
				.ToArray();
		}
	}
}

/*
 * Loads one timeline for the current request and checks the requested access before giving it out.
 * A missing key throws NotFoundException, and refused access throws SecurityException. The access
 * check uses the timeline's environment, which is loaded first and returned along with the owner.
 * Deleting goes through the same lookup with write access, so no timeline is deleted without that
 * check.
 */
using System.Security;
using Oblatix.ManicTime.Server.Host;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.Diagnostics;
using Oblatix.ManicTime.Shared.Timelines.Locking;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Timelines;

/// <summary>One timeline as the signed-in user may reach it: 404 when there is none, 403 when the user may not.</summary>
public class TimelineHandlerHelper
{
	private readonly ITimelineService _timelineService;
	private readonly TimelineServiceHelper _timelineServiceHelper;
	private readonly TimelineEnvironmentDatabase _timelineEnvironmentDatabase;
	private readonly TimelineLockService _timelineLockService;
	private readonly IUserDatabase _userDatabase;
	private readonly RequestStore _requestStore;

	public TimelineHandlerHelper(ITimelineService timelineService, TimelineServiceHelper timelineServiceHelper, TimelineEnvironmentDatabase timelineEnvironmentDatabase,
		TimelineLockService timelineLockService, IUserDatabase userDatabase, RequestStore requestStore)
	{
		_timelineService = timelineService;
		_timelineServiceHelper = timelineServiceHelper;
		_timelineEnvironmentDatabase = timelineEnvironmentDatabase;
		_timelineLockService = timelineLockService;
		_userDatabase = userDatabase;
		_requestStore = requestStore;
	}

	/// <summary>The timeline with its owner and environment; with <paramref name="includeUpdateState"/>, whether changes of it are being stored right now.</summary>
	public async Task<GetTimelineResult> GetTimelineAsync(string timelineKey, TimelineAccessType accessType, bool includeUpdateState, CancellationToken cancellationToken)
	{
		// This overload only adds the not-found case; the access check and result are built by the
		// Timeline overload.
		var timeline = await _timelineService.GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false)
			?? throw new NotFoundException("Timeline does not exist.");
		return await GetTimelineAsync(timeline, accessType, includeUpdateState, cancellationToken).ConfigureAwait(false);
	}

	public async Task<GetTimelineResult> GetTimelineAsync(Timeline timeline, TimelineAccessType accessType, bool includeUpdateState = false, CancellationToken cancellationToken = default)
	{
		var timelineEnvironment = await _timelineEnvironmentDatabase.GetAsync(timeline.EnvironmentId, cancellationToken).ConfigureAwait(false);
		// Access is checked before the owner is loaded, so a refused request does no user lookup.
		if (!await _timelineServiceHelper.HasAccessToTimelineAsync(timeline, timelineEnvironment, accessType, cancellationToken).ConfigureAwait(false))
		{
			throw new SecurityException($"No {accessType} access to timeline.");
		}

		// Owners marked as deleted are included, so a deleted user's timeline still resolves;
		// Single throws unless exactly one user matches the owner id.
		var owner = (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(timeline.OwnerId) with { IncludeMarkedAsDeleted = true }, cancellationToken).ConfigureAwait(false)).Single();
		// The lock is checked only when asked for; otherwise IsUpdating is false.
		return new GetTimelineResult(timeline, owner, timelineEnvironment, includeUpdateState && _timelineLockService.IsTimelineLocked(timeline.TimelineKey));
	}

	/// <summary>Deletes the timeline, when the signed-in user may change it.</summary>
	public async Task DeleteTimelineAsync(string timelineKey, CancellationToken cancellationToken)
	{
		var result = await GetTimelineAsync(timelineKey, TimelineAccessType.Write, false, cancellationToken).ConfigureAwait(false);
		// The delete reason records the acting user's id, and the request's environment is passed
		// along.
		await _timelineService.DeleteTimelineAsync(result.Timeline.TimelineKey, $"Deleted by user {_requestStore.User.UserId}", _requestStore.Environment, cancellationToken).ConfigureAwait(false);
	}
}

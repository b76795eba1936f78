using Oblatix.ManicTime.Server.Host;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.Diagnostics;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Timelines;

/// <summary>Lists of timelines as the signed-in user asks for them.</summary>
public class TimelinesHandlerHelper
{
	private readonly ITimelineService _timelineService;
	private readonly TimelineServiceHelper _timelineServiceHelper;
	private readonly TimelineEnvironmentDatabase _timelineEnvironmentDatabase;
	private readonly IUserDatabase _userDatabase;
	private readonly RequestStore _requestStore;
	private readonly GlobalAppSettings _appSettings;

	public TimelinesHandlerHelper(ITimelineService timelineService, TimelineServiceHelper timelineServiceHelper, TimelineEnvironmentDatabase timelineEnvironmentDatabase,
		IUserDatabase userDatabase, RequestStore requestStore, GlobalAppSettings appSettings)
	{
		_timelineService = timelineService;
		_timelineServiceHelper = timelineServiceHelper;
		_timelineEnvironmentDatabase = timelineEnvironmentDatabase;
		_userDatabase = userDatabase;
		_requestStore = requestStore;
		_appSettings = appSettings;
	}

	/// <summary>
	/// The timelines with that key, environment and schema (any, for null), only the signed-in user's with
	/// <paramref name="ownedOnly"/>; with <paramref name="checkAccess"/>, only those the user may see (its own, and others'
	/// where its roles allow <see cref="Operation.ViewTimelines"/>). With their environments and owners.
	/// </summary>
	public async Task<GetTimelinesResult> GetTimelinesAsync(string? timelineKey, bool ownedOnly, string? environmentId, string? schemaName, bool checkAccess, CancellationToken cancellationToken)
	{
		IEnumerable<Timeline> timelines = await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false);
		// Key, owner, environment and schema filters run before the access check, so authorization
		// only sees matching timelines.
		timelines = timelines.Where(a => (timelineKey == null || a.TimelineKey == timelineKey)
			&& (!ownedOnly || a.OwnerId == _requestStore.User.UserId)
			&& (environmentId == null || a.EnvironmentId == environmentId)
			&& (schemaName == null || a.Schema.Type.Name == schemaName));
		// Without checkAccess every matching timeline is returned, whoever is signed in.
		var result = checkAccess
			? await _timelineServiceHelper.GetAuthorizedTimelinesAsync(timelines, Operation.ViewTimelines, cancellationToken).ConfigureAwait(false)
			: timelines.ToArray();

		// Environments are loaded in full and narrowed in memory to those of the returned
		// timelines.
		var environmentIds = result.Select(a => a.EnvironmentId).ToHashSet();
		var timelineEnvironments = (await _timelineEnvironmentDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false))
			.Where(a => environmentIds.Contains(a.Environment.EnvironmentId))
			.ToArray();
		// Owner ids are made distinct before the query, and deleted users included, so every
		// returned timeline's owner is in the dictionary.
		var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(result.Select(a => a.OwnerId).Distinct().ToArray()) with { IncludeMarkedAsDeleted = true }, cancellationToken).ConfigureAwait(false);
		return new GetTimelinesResult(result, timelineEnvironments, users.ToDictionary(a => a.UserId));
	}

	/// <summary>The timelines the web UI shows the signed-in user: those it may see, as <see cref="GetTimelinesAsync"/> with access checked.</summary>
	public Task<GetTimelinesResult> GetTimelinesForWebsiteAsync(string? timelineKey, bool ownedOnly, string? environmentId, string? schemaName, CancellationToken cancellationToken)
	{
		return GetTimelinesAsync(timelineKey, ownedOnly, environmentId, schemaName, true, cancellationToken);
	}

	/// <summary>
	/// Whether the user may publish the timeline anew (delete it and create it again with the same key): its own timeline,
	/// created at least "general.minRepublishTime" ago.
	/// </summary>
	public bool CanTimelineBeRepublished(Timeline timeline, int userId)
	{
		// Both must hold; e.g. with a minimum of one day, a timeline created 23 hours ago cannot
		// be republished yet.
		return timeline.OwnerId == userId
			&& Clock.DateTimeUtcNow() - timeline.CreatedUtcTime >= _appSettings.GetSnapshot().GetGeneralMinRepublishTime();
	}
}

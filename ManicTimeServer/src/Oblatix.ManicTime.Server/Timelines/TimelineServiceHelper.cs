using Oblatix.ManicTime.Server.Host;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.Diagnostics;

namespace Oblatix.ManicTime.Server.Timelines;

/// <summary>Timelines as the signed-in user may see them.</summary>
public class TimelineServiceHelper
{
	private readonly RequestStore _requestStore;
	private readonly IAuthorizer _authorizer;
	private readonly TeamDatabase _teamDatabase;
	private readonly ITimelineService _timelineService;

	public TimelineServiceHelper(RequestStore requestStore, IAuthorizer authorizer, TeamDatabase teamDatabase, ITimelineService timelineService)
	{
		_requestStore = requestStore;
		_authorizer = authorizer;
		_teamDatabase = teamDatabase;
		_timelineService = timelineService;
	}

	/// <summary>The timelines the signed-in user may view.</summary>
	public async Task<Timeline[]> GetTimelinesVisibleToCurrentUserAsync(CancellationToken cancellationToken)
	{
		var timelines = await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false);
		return await GetAuthorizedTimelinesAsync(timelines, Operation.ViewTimelines, cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// The timelines on which the signed-in user may do <paramref name="operation"/>: its own, all of them when a server
	/// role allows it, and those of the members of the teams on which a team role allows it.
	/// </summary>
	public async Task<Timeline[]> GetAuthorizedTimelinesAsync(IEnumerable<Timeline> timelines, Operation operation, CancellationToken cancellationToken)
	{
		// When the operation is allowed server-wide every timeline passes and no team lookup is
		// made.
		if (await _authorizer.IsAuthorizedAsync(operation, cancellationToken).ConfigureAwait(false))
		{
			return timelines.ToArray();
		}

		// Resource ids are strings, so team ids are compared through ToString.
		var teamIds = (await _authorizer.GetAuthorizedResourceIdsAsync(ResourceType.Team, operation, cancellationToken).ConfigureAwait(false)).ToHashSet();
		var teamMembers = (await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false))
			.Where(a => teamIds.Contains(a.TeamId.ToString()))
			.SelectMany(a => a.Members)
			.ToArray();
		// Without a signed-in user this is null and matches no owner, so only team memberships can
		// grant access.
		var userId = _requestStore.User?.UserId;
		// Membership is judged by Includes on both the owner id and the timeline's environment id.
		return timelines.Where(a => a.OwnerId == userId || teamMembers.Any(b => b.Includes(a.OwnerId, a.EnvironmentId))).ToArray();
	}

	/// <summary>
	/// Whether the signed-in user may do <paramref name="accessType"/> on the timeline: on its own timelines it may, on others
	/// where its roles allow the operation (<see cref="Operation.ViewTimelines"/> to read, <see cref="Operation.EditTimelines"/>
	/// to change or delete, <see cref="Operation.EditContent"/> to edit or add activities).
	/// </summary>
	public async Task<bool> HasAccessToTimelineAsync(Timeline timeline, TimelineEnvironment? timelineEnvironment, TimelineAccessType accessType, CancellationToken cancellationToken)
	{
		// AddActivity and EditContent, and any access type added later, map to EditContent.
		var operation = accessType switch
		{
			TimelineAccessType.Read => Operation.ViewTimelines,
			TimelineAccessType.Write => Operation.EditTimelines,
			_ => Operation.EditContent
		};
		// The one timeline either survives the filter or not.
		return (await GetAuthorizedTimelinesAsync(new[] { timeline }, operation, cancellationToken).ConfigureAwait(false)).Any();
	}

	/// <summary>Whether the signed-in user may do <paramref name="accessType"/> on a timeline of that owner and environment (device).</summary>
	public Task<bool> HasAccessToTimelineAsync(int ownerId, string? deviceName, string? environmentId, TimelineAccessType accessType, CancellationToken cancellationToken)
	{
		// A timeline with an empty key stands for the check; GetAuthorizedTimelinesAsync looks
		// only at owner and environment id.
		return HasAccessToTimelineAsync(new Timeline("", ownerId, environmentId!), null, accessType, cancellationToken);
	}
}

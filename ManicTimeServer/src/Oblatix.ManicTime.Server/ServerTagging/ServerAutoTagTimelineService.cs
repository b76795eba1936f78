using System.Data;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.SystemInformation;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.ServerTagging;

/// <summary>The auto tag timelines the server creates for clients: one a user and environment (computer), in that environment.</summary>
public class ServerAutoTagTimelineService
{
	private readonly ITimelineService _timelineService;
	private readonly AsyncLock _createLock = new();

	public ServerAutoTagTimelineService(ITimelineService timelineService)
	{
		_timelineService = timelineService;
	}

	/// <summary>Creates the auto tag timeline of the user in <paramref name="environment"/>; a <see cref="DBConcurrencyException"/> when there is one.</summary>
	public async Task<Timeline> CreateServerAutoTagTimelineAsync(ServerUser user, SystemEnvironment? environment, TimelineProperty[]? properties, CancellationToken cancellationToken)
	{
		// The lock makes the check and the create one step, so concurrent calls cannot both
		// create. The module registers this service as a single instance, so the lock covers every
		// caller.
		using (await _createLock.LockAsync(cancellationToken).ConfigureAwait(false))
		{
			// A null environment matches only timelines whose environment id is null.
			if ((await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false))
				.Any(a => a.OwnerId == user.UserId && a.EnvironmentId == environment?.EnvironmentId && Equals(a.Schema.Type, ChangeLogSchemas.AutoTag.Type)))
			{
				throw new DBConcurrencyException("Auto tag timeline already exists.");
			}

			// Each call passes a new Guid string, so no two created timelines share it.
			return await _timelineService.CreateTimelineAsync(CreateTimeline.ServerMaster(Guid.NewGuid().ToString(), null, environment, user.UserId, null,
				ChangeLogSchemas.AutoTag, properties, environment), cancellationToken).ConfigureAwait(false);
		}
	}
}

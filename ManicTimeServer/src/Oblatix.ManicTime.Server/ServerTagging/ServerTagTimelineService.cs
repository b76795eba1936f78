using System.Data;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.SystemInformation;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.ServerTagging;

/// <summary>
/// The server tag timelines: a user's tags timeline kept on the server, in the server's own environment
/// ("environment.environmentId"), one a user, which every client and the web UI of the user change.
/// </summary>
public class ServerTagTimelineService
{
	private readonly ITimelineService _timelineService;
	private readonly GlobalAppSettings _appSettings;
	private readonly AsyncLock _createLock = new();

	public ServerTagTimelineService(ITimelineService timelineService, GlobalAppSettings appSettings)
	{
		_timelineService = timelineService;
		_appSettings = appSettings;
	}

	public bool IsServerTagTimeline(Timeline timeline)
	{
		// The id is read from a fresh snapshot on each call, so a changed setting is followed.
		return IsServerTagTimeline(timeline, _appSettings.GetSnapshot().GetEnvironmentEnvironmentId());
	}

	/// <summary>Whether the timeline is a tags timeline of the server environment <paramref name="deviceEnvironmentId"/>.</summary>
	public bool IsServerTagTimeline(Timeline timeline, string deviceEnvironmentId)
	{
		return Equals(timeline.Schema.Type, ChangeLogSchemas.Tag.Type) && timeline.EnvironmentId == deviceEnvironmentId;
	}

	/// <summary>Whether a timeline of the environment and type (schema name) is a tags timeline of the server environment <paramref name="deviceEnvironmentId"/>.</summary>
	public bool IsServerTagTimeline(string environmentId, string schemaName, string deviceEnvironmentId)
	{
		// This overload compares the schema type name as a string, and the compare is
		// case-sensitive.
		return schemaName == ChangeLogSchemas.Tag.Type.Name && environmentId == deviceEnvironmentId;
	}

	/// <summary>The user's server tag timeline; null while it has none.</summary>
	public async Task<Timeline?> GetServerTagTimelineAsync(int userId, CancellationToken cancellationToken)
	{
		// The id is read once, so every timeline is compared with the same value.
		var deviceEnvironmentId = _appSettings.GetSnapshot().GetEnvironmentEnvironmentId();
		return (await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false))
			.FirstOrDefault(a => a.OwnerId == userId && IsServerTagTimeline(a, deviceEnvironmentId));
	}

	/// <summary>Creates the user's server tag timeline, asked for by <paramref name="environment"/>; a <see cref="DBConcurrencyException"/> when the user has one.</summary>
	public async Task<Timeline> CreateServerTagTimelineAsync(ServerUser user, SystemEnvironment? environment, TimelineProperty[]? properties, CancellationToken cancellationToken)
	{
		// Check and create run under one lock, so callers of this single instance create at most
		// one timeline a user.
		using (await _createLock.LockAsync(cancellationToken).ConfigureAwait(false))
		{
			if (await GetServerTagTimelineAsync(user.UserId, cancellationToken).ConfigureAwait(false) != null)
			{
				throw new DBConcurrencyException("Server tag timeline already exists.");
			}

			// The timeline lives in the server's own environment, under the server's device name.
			// The asking environment is passed on separately.
			var device = _appSettings.GetSnapshot().GetEnvironment();
			return await _timelineService.CreateTimelineAsync(CreateTimeline.ServerMaster(Guid.NewGuid().ToString(), null,
				new SystemEnvironment(device.EnvironmentId, device.DeviceName, null), user.UserId, null, ChangeLogSchemas.Tag, properties, environment), cancellationToken).ConfigureAwait(false);
		}
	}

	/// <summary>The user's server tag timeline, created when the user has none yet.</summary>
	public async Task<Timeline> EnsureServerTagTimelineCreatedForUserAsync(ServerUser user, CancellationToken cancellationToken)
	{
		var timeline = await GetServerTagTimelineAsync(user.UserId, cancellationToken).ConfigureAwait(false);
		if (timeline != null)
		{
			return timeline;
		}

		// Another caller may create the timeline between the lookup above and this create. Its
		// exception then means the timeline exists, so it is looked up again.
		try
		{
			return await CreateServerTagTimelineAsync(user, null, null, cancellationToken).ConfigureAwait(false);
		}
		catch (DBConcurrencyException)
		{
			// The null-forgiving operator rests on the exception meaning a timeline was found.
			return (await GetServerTagTimelineAsync(user.UserId, cancellationToken).ConfigureAwait(false))!;
		}
	}
}

/*
 * At startup, walks all users and removes Office 365 Calendar settings that no longer have a use.
 * Whether the plug-in is configured is read once from global settings, and each user's own
 * settings are then read for a timeline key and a refresh token. A user with neither is skipped,
 * and a user whose named timeline still exists under a configured plug-in is kept. Every other
 * user's data goes to GarbageCollector.
 */
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.StartupServices;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;

namespace ManicTime.Server.Plugins.Office365Calendar.Settings;

/// <summary>
/// At start, has <see cref="GarbageCollector"/> delete the Office 365 Calendar data left in users' settings: all of it
/// when the plug-in is no longer configured, a user's when the calendar timeline it names is gone.
/// </summary>
public class GarbageCollectorStartupService : IStartupService
{
	private readonly GlobalAppSettings _globalAppSettings;
	private readonly IUserDatabase _userDatabase;
	private readonly ITimelineService _timelineService;
	private readonly IStringEncryptionService _stringEncryptionService;
	private readonly GarbageCollector _garbageCollector;

	public GarbageCollectorStartupService(GlobalAppSettings globalAppSettings, IUserDatabase userDatabase, ITimelineService timelineService,
		IStringEncryptionService stringEncryptionService, GarbageCollector garbageCollector)
	{
		_globalAppSettings = globalAppSettings;
		_userDatabase = userDatabase;
		_timelineService = timelineService;
		_stringEncryptionService = stringEncryptionService;
		_garbageCollector = garbageCollector;
	}

	public async Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
	{
		using (Profiler.Task("Office365Calendar.GarbageCollectorStartupService.StartAsync"))
		{
			var configured = _globalAppSettings.GetSnapshotForGlobalScope().GetOffice365CalendarConfiguration(_stringEncryptionService) != null;
			var users = await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false);
			foreach (var user in users)
			{
				var scope = new SettingsScope("User", user.UserId.ToString());
				var snapshot = _globalAppSettings.GetSnapshot(new[] { scope }, false);
				var timelineKey = snapshot.GetOffice365CalendarTimelineKey();
				// Nothing is stored for this user, so there is nothing to delete.
				if (timelineKey == null && snapshot.GetOffice365CalendarRefreshToken(_stringEncryptionService) == null)
				{
					continue;
				}

				// The timeline is looked up only when the plug-in is configured and a key is set.
				// So, for example, a refresh token with no timeline key, or any data while the
				// plug-in is unconfigured, falls through to deletion.
				if (configured && timelineKey != null
				               && await _timelineService.GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false) != null)
				{
					continue;
				}

				await _garbageCollector.DeletePluginDataAsync(new[] { SettingsScope.Global, scope }).ConfigureAwait(false);
				ApplicationLog.WriteInfo($"Office 365 Calendar: deleted the data left in the settings of user {user.UserId}.");
			}

			// Startup goes on whatever was deleted.
			return StartupServiceStartResult.Continue;
		}
	}

	public Task StopAsync(CancellationToken cancellationToken)
	{
		return Task.CompletedTask;
	}
}

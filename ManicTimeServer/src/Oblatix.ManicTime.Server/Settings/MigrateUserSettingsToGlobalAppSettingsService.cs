/*
 * Runs at startup to move each user's tag key shortcuts from the legacy UserSettings documents
 * into the global application settings. Every user is written under a "User" scope keyed by owner
 * id. Each document is handled on its own: unmigrated ones are written and committed, then stamped
 * with MigratedUtc and saved. If startup fails partway, users already stamped are skipped on the
 * next run.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.StartupServices;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Settings;

public class MigrateUserSettingsToGlobalAppSettingsService : IStartupService
{
	private readonly GlobalAppSettings _globalAppSettings;
	private readonly MigrateLegacyUserSettingsDatabase _userSettingsDatabase;

	public MigrateUserSettingsToGlobalAppSettingsService(GlobalAppSettings globalAppSettings, MigrateLegacyUserSettingsDatabase userSettingsDatabase)
	{
		_globalAppSettings = globalAppSettings;
		_userSettingsDatabase = userSettingsDatabase;
	}

	public async Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
	{
		var userSettingsCollection = await _userSettingsDatabase.GetSettingsForAllUsers(cancellationToken)
			.ConfigureAwait(false);

		// A null collection means there is nothing to migrate, and startup continues normally.
		if (userSettingsCollection == null)
		{
			return StartupServiceStartResult.Started;
		}

		foreach (var userSetting in userSettingsCollection)
		{
			if (userSetting.MigratedUtc == null)
			{
				// A separate updater per user keeps each commit confined to that user's scope.
				using (var updater = await _globalAppSettings.GetUpdaterAsync(new[] { new SettingsScope("User", userSetting.OwnerId.ToString()) }, cancellationToken: cancellationToken))
				{
					updater.SetTaggingKeyShortcuts(userSetting.TagKeyShortcuts.Select(TagShortcut.FromTagKeyShortcut).ToArray());
					await updater.CommitAsync(cancellationToken);
				}

				// The stamp is saved only after the commit, so a failed commit leaves the user
				// unmarked and eligible for retry.
				userSetting.MigratedUtc = DateTime.UtcNow;
				await _userSettingsDatabase.SaveSettings(userSetting, cancellationToken)
					.ConfigureAwait(false);
			}
		}

		return StartupServiceStartResult.Started;
	}

	public Task StopAsync(CancellationToken cancellationToken)
	{
		return Task.FromResult(0);
	}
}

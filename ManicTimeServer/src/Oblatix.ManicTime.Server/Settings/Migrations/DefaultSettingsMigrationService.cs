/*
 * On the first run against a new document database, enables the default client settings profiles
 * if none are stored yet. It then sets work-time active time to count all tags from both sources
 * and commits both changes through one updater.
 */
using Oblatix.ManicTime.Server.ClientSettings;
using Oblatix.ManicTime.Shared.DatabaseInitialization;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Settings.Migrations;

public class DefaultSettingsMigrationService
{
	private readonly GlobalAppSettings _globalAppSettings;
	private readonly DatabaseUpgrades _databaseUpgrades;
	private readonly Shared.DocumentDb.DocumentDatabase _documentDatabase;

	public DefaultSettingsMigrationService(GlobalAppSettings globalAppSettings, DatabaseUpgrades databaseUpgrades, Shared.DocumentDb.DocumentDatabase documentDatabase)
	{
		_globalAppSettings = globalAppSettings;
		_databaseUpgrades = databaseUpgrades;
		_documentDatabase = documentDatabase;
	}

	public async Task MigrateAsync(CancellationToken cancellationToken = default)
	{
		// A first run is one where no previous version of the "Document" upgrade is recorded for
		// this database.
		var isFirstTime = _databaseUpgrades.Get(_documentDatabase.ConnectionInfoKey, "Document").FromVersion == null;
		if (isFirstTime)
		{
			using (var updater = await _globalAppSettings.GetUpdaterAsync(cancellationToken).ConfigureAwait(false))
			{
				// Checks the stored global-scope snapshot rather than the defaults. Only then are
				// the profiles, the disabled default "everyone" profile among them, switched on.
				if (_globalAppSettings.GetSnapshotForGlobalScope(null, true).GetClientSettings() == null)
				{
					var updatedClientSetting = updater.GetClientSettings();
					updatedClientSetting = updatedClientSetting with
					{
						Profiles = updatedClientSetting.Profiles.Select(a => a with
						{
							Enabled = true
						}).ToArray()
					};
					updater.SetClientSettings(updatedClientSetting);
				}

				updater.SetWorkTimeActiveTime(new ServerActiveTimeSettings() { Source = ActiveTimeSource.Both, Type = ActiveTagsType.All, Tags = Array.Empty<string>() });
				// CancellationToken.None means the commit cannot be cancelled by the caller once
				// the updater is held.
				await updater.CommitAsync(CancellationToken.None).ConfigureAwait(false);
			}
		}
	}
}

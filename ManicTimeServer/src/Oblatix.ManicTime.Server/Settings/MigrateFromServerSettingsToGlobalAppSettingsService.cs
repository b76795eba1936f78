/*
 * Runs once per startup to carry the legacy server settings over into the global application
 * settings. It reads the single stored ServerSettings document and converts it through
 * MigrateToGlobalAppSettings. The result is merged into the global scope and committed through an
 * updater. The document is then stamped with MigratedUtcDate and saved. Later startups skip the
 * conversion and only check whether the stamp is more than 90 days old, at which point every
 * ServerSettings document is removed.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Display;
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.StartupServices;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Extensions.DependencyInjection;

namespace Oblatix.ManicTime.Server.Settings;

public class MigrateFromServerSettingsToGlobalAppSettingsService : IStartupService
{
	private readonly GlobalAppSettings _globalAppSettings;
	private readonly DocumentDatabase _documentDatabase;
	private readonly IServerSettingsService _serverSettings;

	public MigrateFromServerSettingsToGlobalAppSettingsService(GlobalAppSettings globalAppSettings, DocumentDatabase documentDatabase, IServerSettingsService serverSettings)
	{
		_globalAppSettings = globalAppSettings;
		_documentDatabase = documentDatabase;
		_serverSettings = serverSettings;
	}

	public async Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
	{
		var serverSettingsCollection = await _documentDatabase
			.GetAsync<ServerSettings>(DocumentQuery.All, cancellationToken)
			.ConfigureAwait(false);

		// SingleOrDefault yields null when no document exists and throws if more than one is
		// stored.
		var serverSettings = serverSettingsCollection.SingleOrDefault();

		if (serverSettings == null)
		{
			// No legacy document exists, either because none was ever stored or because it was
			// already deleted, so there is nothing to migrate.
			return StartupServiceStartResult.Started;
		}

		// MigratedUtcDate is the run-once marker. It is stamped and saved only after the merge
		// commits, so a failure during conversion or merge leaves it null and the migration is
		// tried again on the next startup.
		if (serverSettings.MigratedUtcDate == null)
		{
			var migratedSettings = new DynamicSettings().MigrateToGlobalAppSettings(serverSettings, _globalAppSettings.Defaults);
			await MergeDynamicSettingsWithGlobalAppSettings(_globalAppSettings, migratedSettings);
			serverSettings.MigratedUtcDate = DateTime.UtcNow;
			await _serverSettings.SaveAsync(serverSettings, cancellationToken).ConfigureAwait(false);
		}

		// Delete after 90 days.
		if (serverSettings.MigratedUtcDate.Value.AddDays(90) < DateTime.UtcNow)
		{
			// Removes all ServerSettings documents, so later startups return early at the null
			// check. For example, a document stamped on day 0 is removed on the first startup
			// after day 90.
			await _documentDatabase.DeleteAsync<ServerSettings>(DocumentQuery.All, cancellationToken).ConfigureAwait(false);
		}

		return StartupServiceStartResult.Started;
	}

	public Task StopAsync(CancellationToken cancellationToken)
	{
		return Task.FromResult(0);
	}

	private async Task MergeDynamicSettingsWithGlobalAppSettings(GlobalAppSettings globalAppSettings, DynamicSettings dynamicSettings)
	{
		// Uses CancellationToken.None, so the startup token cannot stop the merge partway. The
		// updater is disposed once the commit finishes.
		using var updater = await globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None).ConfigureAwait(false);
		updater.Merge(dynamicSettings.Serialize());
		await updater.CommitAsync(CancellationToken.None).ConfigureAwait(false);
	}
}

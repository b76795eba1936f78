using Oblatix.ManicTime.Shared.StartupServices;

namespace Oblatix.ManicTime.Server.Settings.Migrations;

/// <summary>Runs <see cref="DefaultSettingsMigrationService"/> at every start: it sets the first defaults when the database was created by this start.</summary>
public class DefaultSettingsMigrationStartupService : IStartupService
{
	private readonly DefaultSettingsMigrationService _defaultSettingsMigrationService;

	public DefaultSettingsMigrationStartupService(DefaultSettingsMigrationService defaultSettingsMigrationService)
	{
		_defaultSettingsMigrationService = defaultSettingsMigrationService;
	}

	public async Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
	{
		// Awaited before returning, so Done is reported only after the defaults are written; a
		// failure propagates out of StartAsync.
		await _defaultSettingsMigrationService.MigrateAsync(cancellationToken).ConfigureAwait(false);
		return StartupServiceStartResult.Done;
	}

	public Task StopAsync(CancellationToken cancellationToken)
	{
		return Task.CompletedTask;
	}
}

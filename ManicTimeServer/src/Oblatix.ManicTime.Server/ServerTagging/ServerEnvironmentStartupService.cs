/*
 * Creates the server's own environment id on the first start that finds none in the global
 * settings, and leaves it unchanged on later starts.
 */
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.StartupServices;

namespace Oblatix.ManicTime.Server.ServerTagging;

/// <summary>Gives the server its own environment id ("environment.environmentId", where its server tag timelines live) the first time it starts.</summary>
public class ServerEnvironmentStartupService : IStartupService
{
	private readonly GlobalAppSettings _appSettings;

	public ServerEnvironmentStartupService(GlobalAppSettings appSettings)
	{
		_appSettings = appSettings;
	}

	public async Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
	{
		// Null and empty both count as unset; an existing id is kept, so it stays the same across
		// restarts.
		if (!string.IsNullOrEmpty(_appSettings.GetSnapshotForGlobalScope().GetEnvironmentEnvironmentId()))
		{
			return StartupServiceStartResult.Skipped;
		}

		using var updater = await _appSettings.GetUpdaterForGlobalScopeAsync(cancellationToken).ConfigureAwait(false);
		updater.SetEnvironmentEnvironmentId(Guid.NewGuid().ToString());
		// The new GUID is stored only once this commit completes.
		await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
		return StartupServiceStartResult.Started;
	}

	public Task StopAsync(CancellationToken cancellationToken)
	{
		return Task.CompletedTask;
	}
}

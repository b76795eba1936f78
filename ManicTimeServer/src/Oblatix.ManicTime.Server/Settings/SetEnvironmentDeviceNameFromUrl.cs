/*
 * At startup, derives an upper-case device name from the server's actual URL and stores it as the
 * environment device name in global settings. The store happens only when a non-empty name is
 * found and it differs from the stored one.
 */
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.StartupServices;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Settings;

public class SetEnvironmentDeviceNameFromUrlService : IStartupService
{
	private readonly GlobalAppSettings _globalAppSettings;

	public SetEnvironmentDeviceNameFromUrlService(GlobalAppSettings globalAppSettings)
	{
		_globalAppSettings = globalAppSettings;
	}

	/// <summary>
	/// Starts the update without awaiting it and reports OK at once, so startup is not delayed and
	/// the update's outcome does not affect the result.
	/// </summary>
	public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
	{
		UpdateEnvironmentDeviceName(cancellationToken).Forget();
		return Task.FromResult(StartupServiceStartResult.OK);
	}

	private async Task UpdateEnvironmentDeviceName(CancellationToken cancellationToken)
	{
		var globalSnapshot = _globalAppSettings.GetSnapshot();
		var actualServerUrl = globalSnapshot.GetActualServerUrl();
		// Null when the URL yields no name. Upper-casing uses the invariant culture, so the result
		// does not depend on the server's locale.
		var envDeviceName = actualServerUrl.GetDeviceNameFromUrl()?.ToUpperInvariant();

		// Skipping an equal name avoids taking the updater and committing when nothing has
		// changed.
		if (!string.IsNullOrEmpty(envDeviceName) && envDeviceName != globalSnapshot.GetEnvironmentDeviceName())
		{
			using var updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync(cancellationToken).ConfigureAwait(false);
			updater.SetEnvironmentDeviceName(envDeviceName);
			await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
		}
	}

	/// <summary>
	/// Nothing to stop; the detached update is not awaited here.
	/// </summary>
	public Task StopAsync(CancellationToken cancellationToken)
	{
		return Task.FromResult(true);
	}
}

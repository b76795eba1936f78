/*
 * Stores the chosen server licence in the global client settings. A full licence is packed into a
 * licence key and handed to the licensing controller's setter. A trial is written directly under
 * the licensing path through a global-scope updater, which is committed before it is disposed.
 */
using Oblatix.ManicTime.Server.ClientSettings;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Server.Controllers;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Licensing.Internal;

namespace Oblatix.ManicTime.Server.Settings;

/// <summary>
/// Keeps the server licence in the global client settings (<see cref="SettingPaths.Licensing"/>): a licence key through
/// <see cref="LicensingController_SetLicenseSettings"/>, which refuses a key that is not verified, a trial as "trial".
/// </summary>
internal class LicenseWriter : ILicenseWriter
{
	private readonly GlobalAppSettings _globalAppSettings;
	private readonly LicensingController_SetLicenseSettings _setLicenseSettings;

	public LicenseWriter(GlobalAppSettings globalAppSettings, LicensingController_SetLicenseSettings setLicenseSettings)
	{
		_globalAppSettings = globalAppSettings;
		_setLicenseSettings = setLicenseSettings;
	}

	public async Task SetLicenseAsync(PersistedLicense license, CancellationToken cancellationToken)
	{
		switch (license.Type)
		{
			case PersistedLicenseType.Full:
				// A null name or key becomes an empty string, so LicenseKey.Create never gets
				// null.
				await _setLicenseSettings.SetLicenseSettings(LicenseKey.Create(license.LicenseeName ?? "", license.LicenseKey ?? ""), cancellationToken).ConfigureAwait(false);
				break;
			case PersistedLicenseType.Trial:
				using (var updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync(cancellationToken).ConfigureAwait(false))
				{
					var value = updater.GetClientSettings();
					var licenseDto = new ClientSettingsLicensingDto { License = LicenseReader.TrialLicense };

					// The record copy replaces only Global and keeps the other client settings;
					// within Global, the licensing path is overwritten with the trial value.
					updater.SetClientSettings(value with
					{
						Global = new DynamicSettings(value.Global).Update(SettingPaths.Licensing, licenseDto).Serialize()
					});

					await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
				}
				break;
		}
	}
}

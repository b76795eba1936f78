/*
 * Stores a license key in the global client settings. A user-account key must first match a
 * license in the cache. The key's string form is then validated and written under the licensing
 * path through a global-scope updater, which is committed at the end.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.ClientSettings;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Server.Licensing;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Licensing.Internal;

// ReSharper disable once IdentifierTypo
namespace Oblatix.ManicTime.Server.Controllers
{
    internal class LicensingController_SetLicenseSettings
    {
        private readonly GlobalAppSettings _globalAppSettings;
        private readonly LicenseCache _cache;

        public LicensingController_SetLicenseSettings(GlobalAppSettings globalAppSettings, LicenseCache cache)
        {
            _globalAppSettings = globalAppSettings;
            _cache = cache;
        }

        public async Task SetLicenseSettings(LicenseKey licenseKey, CancellationToken cancellationToken = default)
        {
            // Keys of other types skip the cache lookup, so a None key is written as an empty
            // string.
            if (licenseKey.Type == LicenseKeyType.UserAccount)
            {
                var license = _cache.FindLicense(licenseKey.UserName, licenseKey.Password);

                if (license == null)
                    throw new InvalidOperationException("Unknown license settings");
            }

            var licenseDto = new ClientSettingsLicensingDto
            {
                License = licenseKey.Stringify()
            };

            // Validation runs before the settings updater is acquired, so a rejected DTO leaves
            // the settings untouched.
            DtoValidator.Validate(licenseDto);

            using var updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync(cancellationToken).ConfigureAwait(false);
            var value = updater.GetClientSettings();

            // Only the Global member is replaced; the with expression copies the other members,
            // and the licensing entry is updated within the existing global settings.
            updater.SetClientSettings(value with
            {
                Global = new DynamicSettings(value.Global).Update(SettingPaths.Licensing, licenseDto).Serialize()
            });

            // The updater is disposed when the method exits, after this commit.
            await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
        }

    }
}

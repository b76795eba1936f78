/*
 * Serves the admin license settings page: reading the stored license, validating a candidate name
 * and key, and saving a new license. Each action first checks the EditSettings permission through
 * the authorizer, and Get and Check then fail quietly with an empty result rather than an error.
 * Reads go through the license reader, validation goes through the license data provider, and
 * saving goes through the license writer, so Check never stores anything and Post never validates
 * the key.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Settings;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License
{
    [Route("ui-api/license")]
    public class LicenseController : Controller
    {
        private readonly ILicenseDataProvider _licenseDataProvider;
        private readonly ILicenseReader _licenseReader;
        private readonly ILicenseWriter _licenseWriter;
        private readonly IAuthorizer _authorizer;

        /// <summary>
        /// Resolves the three license services from the container; GetRequiredService throws at
        /// construction if any of them is not registered.
        /// </summary>
        public LicenseController(
            IServiceProvider serviceProvider,
            IAuthorizer authorizer)
        {
            _licenseDataProvider = serviceProvider.GetRequiredService<ILicenseDataProvider>();
            _licenseReader = serviceProvider.GetRequiredService<ILicenseReader>();
            _licenseWriter = serviceProvider.GetRequiredService<ILicenseWriter>();
            _authorizer = authorizer;
        }

        [HttpGet]
        [Authorize]
        public async Task<LicenseViewModel?> Get(CancellationToken cancellationToken)
        {
            if (!await _authorizer.IsAuthorizedAsync(Operation.EditSettings, cancellationToken))
                return null;

            var license = _licenseReader.GetLicense();

            if (license is null)
                return null;

            // A trial carries only the quantity, so its name, key and upgrade date stay null and
            // the page shows no key for trials.
            if (license.LicenseInfo.Type == PersistedLicenseType.Trial)
                return new LicenseViewModel
                {
                    LicenseType = "trial",
                    Quantity = license.LicenseVersionInfo.Quantity,
                };
            else return new LicenseViewModel
            {
                LicenseType = "license",
                LicenseName = license.LicenseInfo.LicenseeName,
                LicenseKey = license.LicenseInfo.LicenseKey,
                FreeUpgradeExpirationDate = license.LicenseVersionInfo.FreeUpgradesToExpirationDate?.ToDateTime(TimeOnly.MinValue),
                Quantity = license.LicenseVersionInfo.Quantity,
            };
        }

        [HttpGet]
        [Authorize]
        [Route("check")]
        public async Task<LicenseCheckResult> Check(string licenseName, string licenseKey, CancellationToken cancellationToken)
        {
            if (!await _authorizer.IsAuthorizedAsync(Operation.EditSettings, cancellationToken))
                return LicenseCheckResult.Null;

            // Inputs are trimmed before lookup, so " KEY " and "KEY" match alike; a missing
            // parameter stays null instead of throwing.
            var license = _licenseDataProvider.GetLicenseKeyInfo(licenseName?.Trim(), licenseKey?.Trim());

            if (license is null) return LicenseCheckResult.InvalidLicenseKey;

            if (license.IsExpired)
                return LicenseCheckResult.Expired;

            // A date-only upgrade expiry becomes a DateTime at midnight of the same day; a missing
            // date stays null.
            var freeUpgradeExpirationDate = license.FreeUpgradesToExpirationDate?.ToDateTime(TimeOnly.MinValue);
            return new LicenseCheckResult(
                errorMessage: null,
                freeUpgradeExpirationDate: freeUpgradeExpirationDate,
                quantity: license.Quantity
                );
        }

        [HttpPost]
        [Authorize]
        public async Task Post([FromBody] LicensePostViewModel viewModel, CancellationToken cancellationToken)
        {
            // A caller holding the ModifyNotAllowed permission gets a silent no-op, checked before
            // the EditSettings assertion.
            if (await _authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed, cancellationToken))
                return;

            await _authorizer.AssertAuthorizationAsync(Operation.EditSettings, CancellationToken.None);

            PersistedLicense license;
            // Only "license" and "trial" are accepted; a trial ignores any posted name and key,
            // and any other type returns without writing.
            switch (viewModel.LicenseType)
            {
                case "license":
                    license = PersistedLicense.FullLicense(viewModel.LicenseName, viewModel.LicenseKey);
                    break;
                case "trial":
                    license = PersistedLicense.Trial;
                    break;
                default:
                    return;
            }

            await _licenseWriter.SetLicenseAsync(license, cancellationToken);
        }
    }
}

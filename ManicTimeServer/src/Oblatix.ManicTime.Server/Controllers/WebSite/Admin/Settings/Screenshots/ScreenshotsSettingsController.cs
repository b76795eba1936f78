/*
 * Serves the admin screenshots settings under ui-api/screenshotsSettings, reading and writing the
 * global app settings after an EditScreenshotsSettings authorization check. The GET returns a view
 * model whose directory and retention days are filled only when authentication is not
 * OpenIdConnect. The POST does nothing for callers granted ModifyNotAllowed or under
 * OpenIdConnect. Otherwise it writes through a global-scope updater and commits it.
 */
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Screenshots.Settings;
using JetBrains.Annotations;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Screenshots;

[PublicAPI]
[Route("ui-api/screenshotsSettings")]
[Authorize]
public class ScreenshotsSettingsController : Controller
{
    private readonly IAuthorizer _authorizer;
    /// <summary>
    /// Used only by the save action to check the authentication type; the GET takes a fresh
    /// snapshot from _globalAppSettings instead.
    /// </summary>
    private readonly IGlobalAppSettingsSnapshot _appSettingsSnapshot;
    /// <summary>
    /// Source of read snapshots and of global-scope updaters for writes.
    /// </summary>
    private readonly GlobalAppSettings _globalAppSettings;

    public ScreenshotsSettingsController(IAuthorizer authorizer, IGlobalAppSettingsSnapshot appSettingsSnapshot, GlobalAppSettings globalAppSettings)
    {
        _authorizer = authorizer;
        _appSettingsSnapshot = appSettingsSnapshot;
        _globalAppSettings = globalAppSettings;
    }

    /// <summary>
    /// Gets screenshots settings
    /// </summary>
    /// <returns>Screenshots settings</returns>
    [HttpGet]
    [Route("")]
    public async Task<ScreenshotsSettingsViewModel> GetScreenshotsSettings(CancellationToken cancellationToken)
    {
        // The snapshot is read before the authorization check, but nothing derived from it is
        // returned unless AssertAuthorizationAsync completes.
        var snapshot = _globalAppSettings.GetSnapshot();
        await _authorizer.AssertAuthorizationAsync(Operation.EditScreenshotsSettings, CancellationToken.None);
        var screenshotsSettings = snapshot.GetScreenshotsSettings();
        // Under OpenIdConnect only Enabled is set, so Dir and KeepDays reach the client as null.
        return snapshot.AuthenticationType() != "OpenIdConnect"
                   ? new ScreenshotsSettingsViewModel
                     {
                         Enabled = screenshotsSettings.Enabled,
                         KeepDays = screenshotsSettings.KeepDays,
                         Dir = screenshotsSettings.Dir
                     }
                   : new ScreenshotsSettingsViewModel
                     {
                         Enabled = screenshotsSettings.Enabled
                     };
    }

    [HttpPost]
    [Route("")]
    public async Task SaveScreenshotsSettings(bool screenshotsEnabled, string path, bool isPathDefault, int? daysLimitValue)
    {
        // A caller for whom ModifyNotAllowed is authorized gets a normal completion with nothing
        // saved, not an error.
        var isScreenshotsModificationNotAllowed = await _authorizer
                                                      .IsAuthorizedAsync(Operation.ModifyNotAllowed, CancellationToken.None);
        if (isScreenshotsModificationNotAllowed)
            return;

        await _authorizer.AssertAuthorizationAsync(Operation.EditScreenshotsSettings, CancellationToken.None);

        // Under OpenIdConnect the request passes both checks but writes nothing.
        if (_appSettingsSnapshot.AuthenticationType() != "OpenIdConnect")
        {
            if (screenshotsEnabled)
            {
                using var updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync();
                // When the default path is chosen, null is stored for the directory instead of the
                // posted path; daysLimitValue is stored as given, null included.
                updater.SetScreenshotsSettings(new ScreenshotsSettings(screenshotsEnabled,
                                                                       isPathDefault
                                                                           ? null
                                                                           : path,
                                                                       null,
                                                                       daysLimitValue));
                // The updater is committed before the using declaration disposes it at the end of
                // the block.
                await updater.CommitAsync();
            }
            else
            {
                // Disabling changes only the enabled flag, so a stored directory and day limit
                // stay as they were.
                using var updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync();
                updater.SetScreenshotsEnabled(screenshotsEnabled);
                await updater.CommitAsync();
            }
        }
    }
}

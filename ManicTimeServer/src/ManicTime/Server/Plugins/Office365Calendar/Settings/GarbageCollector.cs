/*
 * Removes the Office 365 calendar plugin's settings from the given scopes: one updater is opened
 * over all of them, the plugin entries are deleted and the change is committed as a single update.
 */
#nullable enable
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.AppSettings;

namespace ManicTime.Server.Plugins.Office365Calendar.Settings;

public class GarbageCollector
{
  private readonly GlobalAppSettings _appSettings;

  public GarbageCollector(GlobalAppSettings appSettings)
  {
    _appSettings = appSettings;
  }

  public async Task DeletePluginDataAsync(IReadOnlyList<SettingsScope> scopes)
  {
    using var updater = await _appSettings
      .GetUpdaterAsync(scopes.ToArray())
      .ConfigureAwait(false);
    
    updater.DeleteOffice365Calendar();
    
    await updater.CommitAsync(CancellationToken.None).ConfigureAwait(false);
  }
}

/*
 * Reads and writes the environment display settings in the global app settings under the single
 * key "environmentDisplay". When nothing is stored, reading returns settings with empty arrays
 * rather than null.
 */
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Personal.DayView;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Shared.EnvironmentDisplay;

public static class EnvironmentDisplayAppSettingsExtensions
{
    public static EnvironmentDisplaySettings GetEnvironmentDisplay(this IGlobalAppSettingsSnapshot snapshot) =>
        snapshot.Get<EnvironmentDisplaySettings>($"environmentDisplay") ?? new EnvironmentDisplaySettings(Array.Empty<EnvironmentDisplayItem>(), Array.Empty<EnvironmentDisplaySettingsForOtherUsers>());

    public static void SetEnvironmentDisplay(this IGlobalAppSettingsUpdater updater, EnvironmentDisplaySettings value) =>
        updater.Update($"environmentDisplay", value);
}

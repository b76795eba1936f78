/*
 * Holds the stored environment display settings: a list of environment items and a separate list
 * of per-other-user settings. Both arrays are set once in the constructor.
 */
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Personal.DayView;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Shared.EnvironmentDisplay;

public class EnvironmentDisplaySettings
{
    public EnvironmentDisplaySettings(EnvironmentDisplayItem[] environments, EnvironmentDisplaySettingsForOtherUsers[] otherUsers)
    {
        Environments = environments;
        OtherUsers = otherUsers;
    }
    public EnvironmentDisplayItem[] Environments { get; }

    public EnvironmentDisplaySettingsForOtherUsers[] OtherUsers { get; }
}

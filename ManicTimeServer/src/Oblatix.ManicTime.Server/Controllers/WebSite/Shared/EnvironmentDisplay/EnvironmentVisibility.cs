/*
 * Defines the two visibility strings used for environment display.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Shared.EnvironmentDisplay;

public static class EnvironmentVisibility
{
    public static string Visible = "visible";
    public static string Hidden = "hidden";
}

/*
 * Deployment file section; a null ShowTrayIcon is treated as showing the icon.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.SetupObsolete.DeploymentFile;

public class PrivacyAndNotificationsSettings
{
    public bool? ShowTrayIcon { get; set; }

    public bool? ComingFromAwayNotification { get; set; }
}

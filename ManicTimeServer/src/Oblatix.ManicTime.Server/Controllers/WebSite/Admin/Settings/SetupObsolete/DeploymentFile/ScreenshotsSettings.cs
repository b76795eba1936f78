/*
 * Deployment file section with the nullable screenshots flag copied into user settings.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.SetupObsolete.DeploymentFile;

public class ScreenshotsSettings
{
    public bool? EnableScreenshots { get; set; }
}

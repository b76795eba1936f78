namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.SetupObsolete.DeploymentFile;

public class ScreenshotsSettingses
{
    public bool? EnableScreenshots { get; set; }
}

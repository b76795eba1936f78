/*
 * Deployment file section holding the optional automatic version check flag.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.SetupObsolete.DeploymentFile;

public class AutomaticVersionCheckSettings
{
    public bool? Enabled { get; set; }
}

/*
 * Deployment file section holding the license text, copied when non-empty.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.SetupObsolete.DeploymentFile;

public class LicensingSettings
{
    public string License { get; set; }
}

/*
 * Deployment file section holding the optional database password, copied when non-empty.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.SetupObsolete.DeploymentFile;

public class DatabaseSettings
{
    public string Password { get; set; }
}

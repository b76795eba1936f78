/*
 * Deployment file section holding the data directory, copied when non-empty.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.SetupObsolete.DeploymentFile;

public class PathsSettings
{
    public string DataDir { get; set; }
}

/*
 * Deployment file section with nullable flags for allowing edit and exit.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.SetupObsolete.DeploymentFile;

public class GeneralSettings
{
    public bool? AllowEdit { get; set; }
    public bool? AllowExit { get; set; }
}

/*
 * Backup parts: core database, reports database and screenshots, numbered from zero.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.ClientSettings
{
    public enum BackupFeature
    {
        CoreDatabase = 0,
        ReportsDatabase = 1,
        Screenshots = 2
    }
}

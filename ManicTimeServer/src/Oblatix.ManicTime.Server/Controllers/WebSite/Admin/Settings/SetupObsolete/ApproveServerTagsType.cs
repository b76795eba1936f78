/*
 * Three levels for approving server tags: none, warn and strict.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.SetupObsolete
{
    public enum ApproveServerTagsType
    {
        None = 0,
        Warn = 1,
        Strict = 2
    }
}

/*
 * Whether to include only assigned issues or all issues.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.PluginApps.JiraPlugin.Models
{
    public enum IssuesAssignedOptions
    {
        Assigned = 0,
        All = 1
    }
}

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.PluginApps.JiraPlugin.Models;

/// <summary>One permission of Jira's "mypermissions" answer.</summary>
public class JiraPermission
{
	/// <summary>
	/// Null when Jira omits the flag, which is read as false.
	/// </summary>
	public bool? HavePermission { get; set; }
}

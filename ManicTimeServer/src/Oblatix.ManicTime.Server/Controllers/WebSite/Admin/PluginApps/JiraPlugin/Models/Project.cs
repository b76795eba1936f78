namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.PluginApps.JiraPlugin.Models;

/// <summary>A project as Jira's REST API gives it, and whether the user may browse it.</summary>
public class Project
{
	public string Id { get; set; } = "";

	public string Key { get; set; } = "";

	public string? Name { get; set; }

	/// <summary>
	/// Not part of Jira's project list; JiraDataProvider sets it afterwards from a mypermissions
	/// request.
	/// </summary>
	public bool CanBrowse { get; set; }
}

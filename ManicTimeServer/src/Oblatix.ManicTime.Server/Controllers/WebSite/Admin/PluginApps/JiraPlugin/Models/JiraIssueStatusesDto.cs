namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.PluginApps.JiraPlugin.Models;

/// <summary>A Jira issue status and whether it is chosen.</summary>
public class JiraIssueStatusesDto
{
	/// <summary>
	/// Written without quotes into the JQL "status in (...)" clause.
	/// </summary>
	public string Id { get; set; } = "";

	public string? StatusName { get; set; }

	public bool IsSelected { get; set; }
}

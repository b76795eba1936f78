namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.PluginApps.JiraPlugin.Models;

/// <summary>A Jira issue status.</summary>
public class JiraIssueStatusesDto
{
	public string Id { get; set; } = "";

	public string? StatusName { get; set; }
}

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.PluginApps.JiraPlugin.Models;

/// <summary>The Jira projects and issue statuses chosen for the Jira plug-in.</summary>
public class JiraSettingsDto
{
	/// <summary>
	/// Null until saved or merged; GetSettingsFromAllSources fills both lists.
	/// </summary>
	public List<JiraProjectDto>? Projects { get; set; }

	public List<JiraIssueStatusesDto>? IssueStatuses { get; set; }
}

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.PluginApps.JiraPlugin.Models;

/// <summary>An issue status as Jira's REST API gives it.</summary>
public class IssueStatus
{
	/// <summary>
	/// Matched against JiraIssueStatusesDto.Id when merging saved choices.
	/// </summary>
	public string Id { get; set; } = "";

	public string? Name { get; set; }
}

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.PluginApps.JiraPlugin.Models;

/// <summary>A Jira issue: its key ("PRJ-12") and summary.</summary>
public class Issue
{
	/// <summary>
	/// Defaults to empty, never null.
	/// </summary>
	public string Key { get; set; } = "";

	/// <summary>
	/// Null when Jira gave no summary or the key was not found by the query.
	/// </summary>
	public string? Summary { get; set; }
}

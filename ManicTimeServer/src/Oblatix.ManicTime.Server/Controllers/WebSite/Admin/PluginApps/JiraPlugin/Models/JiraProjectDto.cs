namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.PluginApps.JiraPlugin.Models;

/// <summary>A Jira project and whether it is chosen.</summary>
public class JiraProjectDto
{
	public string Id { get; set; } = "";

	/// <summary>
	/// The Key, not the Id, goes into JQL project clauses, quoted and escaped.
	/// </summary>
	public string Key { get; set; } = "";

	public string? ProjectName { get; set; }

	public bool IsSelected { get; set; }
}

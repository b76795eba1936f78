namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.PluginApps.JiraPlugin.Models;

/// <summary>The Jira Cloud access token and the id of the Jira site it opens.</summary>
public class JiraCredentials
{
	public string AccessToken { get; set; }

	public string CloudId { get; set; }
}

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.PluginApps.JiraPlugin.Models;

/// <summary>The Jira Cloud access token and the id of the Jira site it opens; the refresh token renews the access token when it expires.</summary>
public class JiraCredentials
{
	/// <summary>
	/// Passed unchanged as the Bearer token and the site segment of every API request.
	/// </summary>
	public string AccessToken { get; set; }

	public string CloudId { get; set; }

	public string? RefreshToken { get; set; }

	/// <summary>
	/// A UTC time.
	/// </summary>
	public DateTime ExpiresUtcTime { get; set; }
}

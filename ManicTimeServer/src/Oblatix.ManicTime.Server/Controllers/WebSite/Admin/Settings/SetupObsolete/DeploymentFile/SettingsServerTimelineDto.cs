namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.SetupObsolete.DeploymentFile;

/// <summary>A timeline the client publishes: Home "server" when the server keeps it (tags), null when the client does.</summary>
public class SettingsServerTimelineDto
{
	public string? Home { get; set; }

	/// <summary>
	/// The setup page writes ManicTime/Tags, ManicTime/ComputerUsage, ManicTime/Applications and
	/// ManicTime/Documents.
	/// </summary>
	public string? SchemaName { get; set; }
}

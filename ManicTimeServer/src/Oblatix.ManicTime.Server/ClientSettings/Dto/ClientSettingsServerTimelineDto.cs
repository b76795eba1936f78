namespace Oblatix.ManicTime.Server.ClientSettings.Dto;

/// <summary>A timeline the client publishes: Home "server" when the server keeps it (tags), null when the client does.</summary>
public class ClientSettingsServerTimelineDto
{
	public string? Home { get; set; }

	/// <summary>
	/// The XML import copies this with Home from the file's timelines.
	/// </summary>
	public string? SchemaName { get; set; }
}

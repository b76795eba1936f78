namespace Oblatix.ManicTime.Server.ClientSettings.Dto;

/// <summary>The "paths" section of client settings.</summary>
public class ClientSettingsPathsDto
{
	/// <summary>
	/// The XML import fills this from the data directory path.
	/// </summary>
	public string? DataDir { get; set; }
}

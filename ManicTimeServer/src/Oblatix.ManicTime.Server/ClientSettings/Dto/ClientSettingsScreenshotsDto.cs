namespace Oblatix.ManicTime.Server.ClientSettings.Dto;

/// <summary>The "screenshots" section of client settings: where and how long the client keeps screenshots.</summary>
public class ClientSettingsScreenshotsDto
{
	/// <summary>
	/// The XML import fills this from EnableScreenshots.
	/// </summary>
	public bool? Enabled { get; set; }

	public int? MaxEnvironmentDirSize { get; set; }

	public string? Dir { get; set; }

	public int? KeepDays { get; set; }
}

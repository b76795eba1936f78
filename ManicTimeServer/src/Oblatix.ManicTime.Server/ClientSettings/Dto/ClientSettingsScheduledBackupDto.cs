namespace Oblatix.ManicTime.Server.ClientSettings.Dto;

/// <summary>The "scheduledBackup" section of client settings: TimeOfDay daily, or on DayOfWeek.</summary>
public class ClientSettingsScheduledBackupDto
{
	/// <summary>
	/// Even an empty array counts as set and keeps the section.
	/// </summary>
	public string[]? Features { get; set; }

	public bool? Enabled { get; set; }

	public string? TimeOfDay { get; set; }

	public int? DayOfWeek { get; set; }

	public string? FileName { get; set; }

	public string? Folder { get; set; }

	public int? KeepCount { get; set; }
}

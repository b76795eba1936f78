namespace Oblatix.ManicTime.Server.ClientSettings.Dto;

/// <summary>A day of the tracking schedule (0 = Sunday) and the times of day tracking is on.</summary>
public class ClientSettingsTrackingScheduleDayDto
{
	/// <summary>
	/// The XML import fills this from the entries' day of week.
	/// </summary>
	public int DayOfWeek { get; set; }

	public ClientSettingsTrackingScheduleDayTrackingEnabledDto[]? TrackingEnabled { get; set; }
}

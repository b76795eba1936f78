namespace Oblatix.ManicTime.Server.ClientSettings.Dto;

/// <summary>When the client tracks ("tracking.schedule").</summary>
public class ClientSettingsTrackingScheduleDto
{
	/// <summary>
	/// An empty array is not null, so it keeps the schedule section.
	/// </summary>
	public ClientSettingsTrackingScheduleDayDto[]? Days { get; set; }
}

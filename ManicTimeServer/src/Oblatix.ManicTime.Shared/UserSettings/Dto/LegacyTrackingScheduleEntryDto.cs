namespace Oblatix.ManicTime.Shared.UserSettings.Dto;

/// <summary>A day (0 = Sunday) and the times of day ("HH:mm") tracking is on, in the legacy settings file.</summary>
public class LegacyTrackingScheduleEntryDto
{
	/// <summary>
	/// Kept as text; the "HH:mm" form isn't checked here.
	/// </summary>
	public int DayOfWeek { get; set; }

	public string? From { get; set; }

	public string? To { get; set; }
}

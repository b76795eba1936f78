namespace Oblatix.ManicTime.Server.ClientSettings.Dto;

/// <summary>Times of day ("HH:mm") between which tracking is on.</summary>
public class ClientSettingsTrackingScheduleDayTrackingEnabledDto
{
	/// <summary>
	/// The XML import copies this unchanged from an entry's From.
	/// </summary>
	public string? StartTimeOfDay { get; set; }

	public string? EndTimeOfDay { get; set; }
}

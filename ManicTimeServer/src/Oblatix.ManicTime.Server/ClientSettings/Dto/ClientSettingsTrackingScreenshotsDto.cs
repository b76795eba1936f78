namespace Oblatix.ManicTime.Server.ClientSettings.Dto;

/// <summary>The "tracking.screenshots" section of client settings.</summary>
public class ClientSettingsTrackingScreenshotsDto
{
	/// <summary>
	/// Dropped when its Settings sets nothing.
	/// </summary>
	public ClientSettingsTrackingScreenshotsSettingsDto? Settings { get; set; }
}

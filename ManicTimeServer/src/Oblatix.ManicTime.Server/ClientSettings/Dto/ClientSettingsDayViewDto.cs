namespace Oblatix.ManicTime.Server.ClientSettings.Dto;

/// <summary>The "dayView" section of client settings.</summary>
public class ClientSettingsDayViewDto
{
	/// <summary>
	/// Null leaves the client's own day view zoom.
	/// </summary>
	public ClientSettingsZoomDto? Zoom { get; set; }
}

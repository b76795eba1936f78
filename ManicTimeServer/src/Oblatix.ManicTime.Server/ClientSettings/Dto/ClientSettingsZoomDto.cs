namespace Oblatix.ManicTime.Server.ClientSettings.Dto;

/// <summary>The "dayView.zoom" section of client settings.</summary>
public class ClientSettingsZoomDto
{
	/// <summary>
	/// Nullable so that an unset value can be told apart from false.
	/// </summary>
	public bool? RememberRange { get; set; }
}

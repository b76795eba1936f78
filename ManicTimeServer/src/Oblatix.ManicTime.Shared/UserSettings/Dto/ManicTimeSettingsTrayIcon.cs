namespace Oblatix.ManicTime.Shared.UserSettings.Dto;

/// <summary>Whether the client shows its tray icon. (legacy settings file)</summary>
public class ManicTimeSettingsTrayIcon
{
	/// <summary>
	/// Not nullable, so it is always written; false hides the icon.
	/// </summary>
	public bool Show { get; set; }
}

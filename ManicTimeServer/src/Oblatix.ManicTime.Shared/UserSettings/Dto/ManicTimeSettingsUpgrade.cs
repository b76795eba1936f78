namespace Oblatix.ManicTime.Shared.UserSettings.Dto;

/// <summary>Whether the client checks for new versions. (legacy settings file)</summary>
public class ManicTimeSettingsUpgrade
{
	/// <summary>
	/// Nullable, unlike TrayIcon.Show, so it can be left unset.
	/// </summary>
	public bool? Check { get; set; }
}

using System.Xml.Serialization;

namespace Oblatix.ManicTime.Shared.UserSettings.Dto;

/// <summary>The legacy settings file of the desktop client (ManicTimeSettings.xml), made from the setup page before the JSON deployment file.</summary>
[XmlRoot("ManicTimeSettings")]
public class ManicTimeSettings
{
	public ManicTimeSettingsDataDirectory? DataDirectory { get; set; }

	public ManicTimeSettingsTrayIcon? TrayIcon { get; set; }

	/// <summary>The password the client's database is locked with.</summary>
	public ManicTimeSettingsValue? Password { get; set; }

	public ManicTimeSettingsTimelinePublisher? TimelinePublisher { get; set; }

	/// <summary>
	/// Written as a &lt;UserSettings&gt; element; a null value leaves the element out.
	/// </summary>
	public UserSettingsDto? UserSettings { get; set; }

	/// <summary>"name\nkey", or "trial".</summary>
	public ManicTimeSettingsValue? License { get; set; }

	public ManicTimeSettingsUpgrade? Upgrade { get; set; }

	/// <summary>
	/// Each entry is written as a &lt;Server&gt; element inside a &lt;Servers&gt; element.
	/// </summary>
	[XmlArrayItem("Server")]
	public ManicTimeSettingsServer?[]? Servers { get; set; }
}

namespace Oblatix.ManicTime.Shared.UserSettings.Dto;

/// <summary>A single value of the legacy settings file. (legacy settings file)</summary>
public class ManicTimeSettingsValue
{
	/// <summary>
	/// Written as a &lt;Value&gt; child element, not as the parent's text.
	/// </summary>
	public string? Value { get; set; }
}

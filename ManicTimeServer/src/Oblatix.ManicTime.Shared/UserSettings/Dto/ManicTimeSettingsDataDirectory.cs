namespace Oblatix.ManicTime.Shared.UserSettings.Dto;

/// <summary>The folder the client keeps its data in. (legacy settings file)</summary>
public class ManicTimeSettingsDataDirectory
{
	/// <summary>
	/// A null path is left out of the XML.
	/// </summary>
	public string? Path { get; set; }
}

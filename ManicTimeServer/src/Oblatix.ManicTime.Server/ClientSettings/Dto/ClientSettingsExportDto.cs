namespace Oblatix.ManicTime.Server.ClientSettings.Dto;

/// <summary>The "export" section of client settings.</summary>
public class ClientSettingsExportDto
{
	/// <summary>
	/// An empty string is not null, so it keeps the section.
	/// </summary>
	public string? DateTimeFormat { get; set; }
}

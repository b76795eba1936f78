namespace Oblatix.ManicTime.Server.ClientSettings.Dto;

/// <summary>The "automaticVersionCheck" section of client settings.</summary>
public class ClientSettingsAutomaticVersionCheckDto
{
	/// <summary>
	/// The XML import fills this from the upgrade check value.
	/// </summary>
	public bool? Enabled { get; set; }
}

namespace Oblatix.ManicTime.Server.ClientSettings.Dto;

/// <summary>The "connection" section of client settings.</summary>
public class ClientSettingsConnectionDto
{
	/// <summary>
	/// The section is dropped when its proxy sets nothing.
	/// </summary>
	public ClientSettingsConnectionProxyDto? Proxy { get; set; }
}

namespace Oblatix.ManicTime.Server.ClientSettings.Dto;

/// <summary>The "server" section of client settings: how the client publishes to this server.</summary>
public class ClientSettingsServerDto
{
	public bool BlurScreenshots { get; set; }
}

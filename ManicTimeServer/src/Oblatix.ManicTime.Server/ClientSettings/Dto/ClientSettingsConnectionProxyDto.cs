namespace Oblatix.ManicTime.Server.ClientSettings.Dto;

/// <summary>The credentials the client gives its proxy ("connection.proxy").</summary>
public class ClientSettingsConnectionProxyDto
{
	/// <summary>
	/// Hiding passwords clears only Password, so a set Username keeps the section.
	/// </summary>
	public string? Username { get; set; }

	public string? Password { get; set; }
}

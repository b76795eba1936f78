namespace Oblatix.ManicTime.Server.ClientSettings.Dto;

/// <summary>Client settings as the desktop client reads them; a section left null keeps the client's own values.</summary>
public class ClientSettingsDto
{
	public ClientSettingsLicensingDto? Licensing { get; set; }

	public ClientSettingsServerDto? Server { get; set; }

	/// <summary>The settings every client gets: none beyond the client's own.</summary>
	public static ClientSettingsDto CreateDefaultGlobal() => new();

	/// <summary>The settings of the "everyone" profile: the server section, with screenshots not blurred.</summary>
	public static ClientSettingsDto CreateDefaultEveryone() => new() { Server = new ClientSettingsServerDto() };
}

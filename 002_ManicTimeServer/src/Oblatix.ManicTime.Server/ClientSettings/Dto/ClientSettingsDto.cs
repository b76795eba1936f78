using Oblatix.ManicTime.Shared.Logging;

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

	/// <summary>
	/// The client settings of the XML deployment file (ManicTimeSettings.xml) that servers before the JSON deployment file kept:
	/// none when there was none. Its conversion waits for the legacy file's types (the setup area); until then a legacy file is
	/// not carried over, which is logged, and a new one is made on the setup page.
	/// </summary>
	public static ClientSettingsDto? FromXmlDeploymentFile(string? xml)
	{
		if (!string.IsNullOrWhiteSpace(xml))
		{
			ApplicationLog.WriteInfo("The legacy XML deployment file was not carried over to the client settings; make a new one on the setup page.");
		}

		return null;
	}
}

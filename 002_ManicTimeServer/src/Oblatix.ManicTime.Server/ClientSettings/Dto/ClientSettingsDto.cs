using System.Reflection;
using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Server.ClientSettings.Dto;

/// <summary>Client settings as the desktop client reads them; a section left null keeps the client's own values.</summary>
public class ClientSettingsDto
{
	public ClientSettingsLicensingDto? Licensing { get; set; }

	public ClientSettingsServerDto? Server { get; set; }

	public ClientSettingsGeneralDto? General { get; set; }

	public ClientSettingsTrackingDto? Tracking { get; set; }

	public ClientSettingsDatabaseDto? Database { get; set; }

	public ClientSettingsPrivacyAndNotificationsDto? PrivacyAndNotifications { get; set; }

	public ClientSettingsScreenshotsDto? Screenshots { get; set; }

	public ClientSettingsDisplayDto? Display { get; set; }

	public ClientSettingsTaggingDto? Tagging { get; set; }

	public ClientSettingsScheduledBackupDto? ScheduledBackup { get; set; }

	public ClientSettingsExportDto? Export { get; set; }

	public ClientSettingsDayViewDto? DayView { get; set; }

	public ClientSettingsStopwatchDto? Stopwatch { get; set; }

	public ClientSettingsAutomaticVersionCheckDto? AutomaticVersionCheck { get; set; }

	public ClientSettingsConnectionDto? Connection { get; set; }

	public ClientSettingsPathsDto? Paths { get; set; }

	/// <summary>"forbid": the user may not change what these settings set (unless a section or setting allows it); "allow": the user may.</summary>
	public string? _override { get; set; }

	/// <summary>
	/// Makes the settings fit to hand out: every section that sets nothing is dropped, so the file carries only what it sets.
	/// With <paramref name="hidePasswords"/> the passwords and the access token are left out too (for the admin pages, which
	/// never show them back: they only ask whether to replace them).
	/// </summary>
	public void EnsureApplicable(bool hidePasswords = false)
	{
		if (hidePasswords)
		{
			if (Database != null) Database.ForcedPassword = null;
			if (Connection?.Proxy != null) Connection.Proxy.Password = null;
			if (Server != null)
			{
				Server.Password = null;
				Server.AccessToken = null;
			}
		}

		DropEmptySections(this);
	}

	/// <summary>Sets the sections of <paramref name="section"/> that set nothing to null; true when <paramref name="section"/> itself sets nothing.</summary>
	private static bool DropEmptySections(object section)
	{
		var empty = true;

		foreach (var property in section.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
		{
			var value = property.GetValue(section);

			if (value == null)
			{
				continue;
			}

			if (property.PropertyType.IsClass && !property.PropertyType.IsArray && property.PropertyType.Namespace == typeof(ClientSettingsDto).Namespace
				&& DropEmptySections(value))
			{
				property.SetValue(section, null);
				continue;
			}

			empty = false;
		}

		return empty;
	}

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

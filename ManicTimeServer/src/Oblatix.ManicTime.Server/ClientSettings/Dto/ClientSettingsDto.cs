using System.Reflection;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.SetupObsolete.DeploymentFile;
using Oblatix.ManicTime.Shared.UserSettings.Dto;
using Oblatix.ManicTime.Shared.Xml;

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
		// Passwords are cleared before dropping, so a section left holding only a password becomes
		// empty and is dropped.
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

			// Null means "not set" and leaves the section empty.
			if (value == null)
			{
				continue;
			}

			// Only classes of this DTO namespace are walked into. Strings, arrays and value types
			// count as set whenever they are not null, even "" or an empty array.
			// ClientSettingsServerDto.BlurScreenshots is a plain bool, so a non-null Server
			// section is never dropped.
			if (property.PropertyType.IsClass && !property.PropertyType.IsArray && property.PropertyType.Namespace == typeof(ClientSettingsDto).Namespace
				&& DropEmptySections(value))
			{
				// Emptiness climbs up: a section whose own sections were all dropped is empty
				// itself.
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
	/// The client settings of the XML deployment file (ManicTimeSettings.xml) that servers before the JSON deployment file kept,
	/// the reverse of <see cref="JsonDeploymentFile.CreateManicTimeSettingsFromJson"/>: none when there was none.
	/// </summary>
	public static ClientSettingsDto? FromXmlDeploymentFile(string? xml)
	{
		// Null, empty or whitespace XML gives null, not empty settings.
		if (string.IsNullOrWhiteSpace(xml))
		{
			return null;
		}

		var settings = new MemoryXmlSerializer<ManicTimeSettings>().Deserialize(xml);
		// Missing user settings read as an empty DTO, so the user values below come out null.
		var user = settings.UserSettings ?? new UserSettingsDto();
		var lists = user.TrackingLists;
		// Only the first server of the file is kept.
		var server = settings.Servers?.FirstOrDefault();
		// ShowTrayIcon is set only when the XML says false; true or missing leaves the client's
		// choice. Schedule entries are grouped by day, each day listing its From–To ranges in
		// entry order.
		var result = new ClientSettingsDto
		{
			Licensing = new ClientSettingsLicensingDto { License = settings.License?.Value },
			Paths = new ClientSettingsPathsDto { DataDir = settings.DataDirectory?.Path },
			Database = new ClientSettingsDatabaseDto { ForcedPassword = settings.Password?.Value },
			AutomaticVersionCheck = new ClientSettingsAutomaticVersionCheckDto { Enabled = settings.Upgrade?.Check },
			General = new ClientSettingsGeneralDto { AllowEditSettings = user.AllowEdit },
			Screenshots = new ClientSettingsScreenshotsDto { Enabled = user.EnableScreenshots },
			PrivacyAndNotifications = new ClientSettingsPrivacyAndNotificationsDto
			{
				ShowTrayIcon = settings.TrayIcon?.Show == false ? false : null,
				ComingFromAwayNotification = user.ComingFromAwayNotification
			},
			Tracking = new ClientSettingsTrackingDto
			{
				AllowOffTheRecord = user.AllowOffTheRecord,
				AwayWhenInactiveFor = user.AwayWhenInactiveFor,
				TrackPrivateBrowsing = user.TrackPrivateBrowsing,
				TrackingLists = lists == null ? null : new ClientSettingsTrackingTrackingListDto
				{
					ProcessWhitelist = lists.ProcessWhitelist,
					ProcessBlacklist = lists.ProcessBlacklist,
					WebsiteWhitelist = lists.WebsiteWhitelist,
					WebsiteBlacklist = lists.WebsiteBlacklist
				},
				Schedule = user.TrackingSchedule == null ? null : new ClientSettingsTrackingScheduleDto
				{
					Days = user.TrackingSchedule.Entries.GroupBy(a => a.DayOfWeek).Select(day => new ClientSettingsTrackingScheduleDayDto
					{
						DayOfWeek = day.Key,
						TrackingEnabled = day.Select(a => new ClientSettingsTrackingScheduleDayTrackingEnabledDto { StartTimeOfDay = a.From, EndTimeOfDay = a.To }).ToArray()
					}).ToArray()
				}
			},
			Server = server == null ? null : new ClientSettingsServerDto
			{
				Url = server.Url,
				Username = server.Username,
				Password = server.Password,
				Timelines = server.Timelines?.Select(a => new ClientSettingsServerTimelineDto { Home = a.Home, SchemaName = a.SchemaName }).ToArray(),
				PublishScreenshots = server.PublishScreenshots,
				SyncInterval = settings.TimelinePublisher?.PublishInterval
			}
		};
		// Sections that came out empty are dropped here. Server stays whenever the file listed a
		// server, because of its plain bool.
		result.EnsureApplicable();
		return result;
	}
}

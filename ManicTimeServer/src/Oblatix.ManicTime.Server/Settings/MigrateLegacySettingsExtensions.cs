/*
 * Maps a legacy ServerSettings object onto dynamic-settings keys, threading one DynamicSettings
 * value through a chain of UpdateOrNull calls that each receive the defaults. Booleans are turned
 * into the matching display enums. Blank email strings and the Custom SMTP id become null. Mail
 * reports are split into a settings half and a state half. Screenshot blurring is carried over as
 * a generated client-settings profile. A server URL is reduced to its host name to serve as the
 * device name.
 */
using System;
using System.Linq;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Display;
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.Json;
using Oblatix.ManicTime.Shared.StartupServices;
using Oblatix.ManicTime.Shared.Users;
using Newtonsoft.Json;
using Oblatix.ManicTime.Server.ClientSettings;
using Oblatix.ManicTime.Server.ClientSettings.Dto;

namespace Oblatix.ManicTime.Server.Settings;

public static class MigrateFromLegacyToGlobalAppSettingsExtensions
{
	public static DynamicSettings MigrateToGlobalAppSettings(
		this DynamicSettings dynamicSettings,
		ServerSettings serverSettings,
		DynamicSettings defaultSettings)
	{
		// Each report becomes a pair from ToSaveFormat: Item1 feeds emailReporting.reports and
		// Item2 feeds emailReportingState.reports. When MailingSettings or MailReports is null the
		// array is null, and both keys receive null.
		var emailReports = serverSettings.MailingSettings?.MailReports
			?.Select(MailReportSettingsHelper.ToSaveFormat)
			.ToArray();

		// The clientSettings key is written only when blurring is on. Otherwise whatever the
		// incoming dynamicSettings holds for it is left as is.
		if (serverSettings.Screenshots.Blur)
		{
			// Starts from the default "everyone" client settings and changes only BlurScreenshots.
			// The result is stored as JSON beside a serialized default global section.
			var clientSettings = ClientSettingsDto.CreateDefaultEveryone();
			clientSettings.Server.BlurScreenshots = serverSettings.Screenshots.Blur;
			dynamicSettings = dynamicSettings.Update("clientSettings",
				new ClientSettings.ClientSettings(
					Global: JsonConvert.SerializeObject(ClientSettingsDto.CreateDefaultGlobal(), JsonSettings.Default),
					Profiles: new[]
					{
						new ClientSettingsProfile("everyone", null, null,
							JsonConvert.SerializeObject(clientSettings, JsonSettings.Default))
					}));
		}

		// Keys are written in sequence on the value returned by the previous call. HourFormat24
		// picks Hour24 or Hour12, and UseDecimalHourFormat picks HoursDecimal or
		// HoursMinutesSeconds. Email strings that are empty map to null. For smtpProviderId, a
		// Custom id (0) gives null, and a missing MailingSettings also gives null because the
		// comparison is false and the null-conditional read returns null. The deployment file is
		// parsed from the legacy Setup value.
		return dynamicSettings
			.UpdateOrNull("environment.deviceName", GetDeviceNameFromUrl(serverSettings.ServerUrl),
				defaultSettings)
			.UpdateOrNull("display.dayStartShift", serverSettings.ShiftDayStart, defaultSettings)
			.UpdateOrNull("screenshots.enabled", serverSettings.Screenshots.Enabled, defaultSettings)
			.UpdateOrNull("screenshots.dir", serverSettings.Screenshots.Dir, defaultSettings)
			.UpdateOrNull("screenshots.keepDays", serverSettings.Screenshots.KeepDays, defaultSettings)
			.UpdateOrNull("display.hourFormat",
				serverSettings.HourFormat24 ? DisplayHourFormat.Hour24 : DisplayHourFormat.Hour12,
				defaultSettings)
			.UpdateOrNull("display.dateFormat", serverSettings.DateFormat, defaultSettings)
			.UpdateOrNull("general.firstDayOfWeek", serverSettings.FirstDayOfWeek, defaultSettings)
			.UpdateOrNull("display.decimalSeparator", serverSettings.DecimalSeparator, defaultSettings)
			.UpdateOrNull("display.statisticsTimeSpanFormat",
				serverSettings.UseDecimalHourFormat
					? TimeSpanFormat.HoursDecimal
					: TimeSpanFormat.HoursMinutesSeconds,
				defaultSettings)
			.UpdateOrNull("general.customCategoriesEnabled", serverSettings.CustomCategoriesEnabled,
				defaultSettings)
			.UpdateOrNull("workTime.requiredPresence",
				new RequiredPresenceSettings()
				{
					Enabled = serverSettings.RequiredPresenceEnabled,
					StartTimeOfDay = serverSettings.RequiredPresenceFrom,
					EndTimeOfDay = serverSettings.RequiredPresenceTo
				},
				defaultSettings)
			.UpdateOrNull("workTime.expectedWorkHours",
				new ExpectedWorkHoursSettings()
				{
					Enabled = serverSettings.ExpectedUserWorkHoursEnabled,
					Hours = serverSettings.ExpectedUserWorkHours
				},
				defaultSettings)
			.UpdateOrNull("workTime.activeTime", serverSettings.ActiveTimeSettings, defaultSettings)
			.UpdateOrNull("workTime.custom", serverSettings.CustomWorkTimeSettings, defaultSettings)
			.UpdateOrNull("email.fromDisplayName",
				serverSettings.MailingSettings == null || string.IsNullOrEmpty(serverSettings.MailingSettings.FromMail)
					? null
					: serverSettings.MailingSettings.FromMail,
				defaultSettings)
			.UpdateOrNull("email.fromAddress",
				serverSettings.MailingSettings == null ||
				string.IsNullOrEmpty(serverSettings.MailingSettings.FromMailAddress)
					? null
					: serverSettings.MailingSettings.FromMailAddress,
				defaultSettings
			)
			.UpdateOrNull("email.smtpProviderId",
				serverSettings.MailingSettings?.PredefinedSmtpProviderId == PredefinedSmtpProviderDic.Custom
					? null
					: serverSettings.MailingSettings?.PredefinedSmtpProviderId,
				defaultSettings)
			.UpdateOrNull("email.port", serverSettings.MailingSettings?.Port, defaultSettings)
			.UpdateOrNull("email.hostName",
				serverSettings.MailingSettings == null || string.IsNullOrEmpty(serverSettings.MailingSettings.HostName)
					? null
					: serverSettings.MailingSettings.HostName,
				defaultSettings)
			.UpdateOrNull("email.sslEnabled", serverSettings.MailingSettings?.SslEnabled,
				defaultSettings)
			.UpdateOrNull("email.username",
				serverSettings.MailingSettings == null || string.IsNullOrEmpty(serverSettings.MailingSettings.Username)
					? null
					: serverSettings.MailingSettings.Username,
				defaultSettings)
			.UpdateOrNull("email.password",
				serverSettings.MailingSettings == null || string.IsNullOrEmpty(serverSettings.MailingSettings.Password)
					? null
					: serverSettings.MailingSettings.Password,
				defaultSettings)
			.UpdateOrNull("emailReporting.reports",
				emailReports?.Select(a => a.Item1).ToArray(),
				defaultSettings)
			.UpdateOrNull("emailReportingState.reports",
				emailReports?.Select(a => a.Item2).ToArray(),
				defaultSettings)
			.UpdateOrNull("passwordPolicy.minLength", serverSettings.MinPasswordLength, defaultSettings)
			.UpdateOrNull("passwordPolicy.minCharacterGroups", serverSettings.MinPasswordCharacterGroups,
				defaultSettings)
			.UpdateOrNull("general.minRepublishTime", serverSettings.MinRepublishTime, defaultSettings)
			.UpdateOrNull("deployment.file",
				ClientSettingsDto.FromXmlDeploymentFile(serverSettings.Setup),
				defaultSettings);
	}

	/// <summary>
	/// Turns a stored server URL into a device name: null stays null, and text that is not an
	/// absolute URI is returned unchanged.
	/// </summary>
	public static string GetDeviceNameFromUrl(this string url)
	{
		if (url is null)
		{
			return null!;
		}

		if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
		{
			return url;
		}

		// For an absolute URL with a port and a path, only the host name is kept; the scheme, port
		// and path are dropped.
		return uri.Host;
	}
}

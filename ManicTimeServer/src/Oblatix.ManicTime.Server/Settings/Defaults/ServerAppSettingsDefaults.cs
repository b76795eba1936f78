/*
 * Builds the server's built-in default settings on top of the shared ones, covering screenshots,
 * display, email, password policy, cache lifetimes, request throttling, work time, plugins and
 * client settings. Each group is written back into the Defaults property in turn.
 */
using Oblatix.ManicTime.Server.ClientSettings;
using Oblatix.ManicTime.Server.RequestThrottling;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Json;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Oblatix.ManicTime.Server.Settings;

public static class ServerAppSettingsDefaults
{
	/// <summary>
	/// Must run before any settings snapshot is read, so that unset keys resolve to these values.
	/// Keys that also exist in the shared defaults are written after them here.
	/// </summary>
	public static void SetServerDefaults(this GlobalAppSettings appSettings)
	{
		// Runs first, so any key written below with the same name is applied after the shared
		// value.
		appSettings.SetSharedDefaults();
		// Update returns a settings object that is assigned back to Defaults, and the chain is
		// read in that way. The decimal separator comes from the culture current at the time of
		// the call. Each cache maxAge is stored as whole seconds: 10 minutes is 600 and 1 day is
		// 86400. The throttling defaults allow one concurrent POST to timeline changes or activity
		// updates, and one to screenshots, each with a queue of 1000. A third rule has no filters
		// and a queue of 10000.
		appSettings.Defaults = appSettings.Defaults
			.Update("screenshots.multiUser", true)
			.Update("screenshots.keepDays", 3)
			.Update("screenshots.dayCache.maxDays", 100)
			.Update("display.dateFormat", "M/d/yyyy")
			.Update("display.decimalSeparator", CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator)
			.Update("display.language", "en")
			.Update("translations.defaultTranslation", "en")
			.Update("email.authEnabled", false)
			.Update("email.fromDisplayName", "ManicTime Report")
			.Update("email.smtpProviderId", 0)
			.Update("email.sslEnabled", false)
			.Update("emailReporting.reports", Array.Empty<EmailReport>())
			.Update("emailReportingState.reports", Array.Empty<EmailReportState>())
			.Update("general.customCategoriesEnabled", false)
			.Update("general.minRepublishTime", TimeSpan.FromHours(12))
			.Update("passwordPolicy.minCharacterGroups", 2)
			.Update("passwordPolicy.minLength", 8)
			.Update("permissions.defaultServerRoleId", ServerRole.RegularUser.ServerRoleId)
			.Update("tagCombinations.tagCombinationListCache.maxAge", Convert.ToInt32(TimeSpan.FromMinutes(10).TotalSeconds))
			.Update("tagCombinations.tagCombinationListUserCache.maxAge", Convert.ToInt32(TimeSpan.FromDays(1).TotalSeconds))
			.Update("tagging.approvedTagsContainerCache.maxAge", Convert.ToInt32(TimeSpan.FromMinutes(10).TotalSeconds))
			.Update("tagging.approvedTagsCache.maxAge", Convert.ToInt32(TimeSpan.FromMinutes(10).TotalSeconds))
			.Update("web.throttling", new Throttling(
				enabled: true,
				minRetryAfter: 300,
				maxRetryAfter: 600,
				defaultRules: new[]
				{
					new ThrottlingRule(
						enabled: true, 
						filters: new[] {new ThrottlingRuleFilter(null, "POST", "/api/timelines/*/changes"), new ThrottlingRuleFilter(null, "POST", "/api/timelines/*/activityUpdates")},
						maxConcurrency: 1,
						maxConcurrencyPerUser: null,
						maxConcurrencyPerIp: null,
						maxQueueLength: 1000),
					new ThrottlingRule(
						enabled: true, 
						filters: new[] {new ThrottlingRuleFilter(null, "POST", "/api/screenshots/*")},
						maxConcurrency: 1,
						maxConcurrencyPerUser: null,
						maxConcurrencyPerIp: null,
						maxQueueLength: 1000),
					new ThrottlingRule(
						enabled: true, 
						filters: null,
						maxConcurrency: null,
						maxConcurrencyPerUser: null,
						maxConcurrencyPerIp: null,
						maxQueueLength: 10000)
				},
				rules: null));

		// Work-time defaults: 8 expected hours, and required presence from 09:30 to 15:30.
		appSettings.Defaults = appSettings.Defaults
			.Update("workTime.activeTime", new ServerActiveTimeSettings())
			.Update("workTime.custom", new List<CustomWorkTimeSettings>())
			.Update("workTime.expectedWorkHours", new ExpectedWorkHoursSettings
			{
				Enabled = true,
				Hours = 8,
			})
			.Update("workTime.requiredPresence", new RequiredPresenceSettings
			{
				Enabled = true,
				StartTimeOfDay = new TimeSpan(9, 30, 0),
				EndTimeOfDay = new TimeSpan(15, 30, 0),
			});

		appSettings.Defaults = appSettings.Defaults.Update("plugins.cacheEnabled", false);

		// The global and profile contents are stored as JSON strings serialized with
		// JsonSettings.Default. The single "everyone" profile is disabled by default;
		// DefaultSettingsMigrationService enables it on a fresh database.
		appSettings.Defaults = appSettings.Defaults.Update("clientSettings", new ClientSettings.ClientSettings
		(
			Global: JsonConvert.SerializeObject(ClientSettings.Dto.ClientSettingsDto.CreateDefaultGlobal(), JsonSettings.Default),
			Profiles: new[]
			{
				new ClientSettingsProfile(
					Id: "everyone",
					Name: null,
					UserIds: null,
					Content: JsonConvert.SerializeObject(ClientSettings.Dto.ClientSettingsDto.CreateDefaultEveryone(), JsonSettings.Default),
					Enabled: false)
			}
		));
	}
}

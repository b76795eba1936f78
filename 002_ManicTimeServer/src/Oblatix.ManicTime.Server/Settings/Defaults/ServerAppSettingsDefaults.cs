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
	public static void SetServerDefaults(this GlobalAppSettings appSettings)
	{
		appSettings.SetSharedDefaults();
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
				Enabled: true,
				Window: 300,
				BlockDuration: 600,
				Rules: new[]
				{
					new ThrottlingRule(
						Enabled: true, 
						Filters: new[] {new ThrottlingRuleFilter(null, "POST", "/api/timelines/*/changes"), new ThrottlingRuleFilter(null, "POST", "/api/timelines/*/activityUpdates")},
						Limit: 1,
						WindowInSeconds: null,
						WindowDurationInSeconds: null,
						BlockDurationInSeconds: 1000),
					new ThrottlingRule(
						Enabled: true, 
						Filters: new[] {new ThrottlingRuleFilter(null, "POST", "/api/screenshots/*")},
						Limit: 1,
						WindowInSeconds: null,
						WindowDurationInSeconds: null,
						BlockDurationInSeconds: 1000),
					new ThrottlingRule(
						Enabled: true, 
						Filters: null,
						Limit: null,
						WindowInSeconds: null,
						WindowDurationInSeconds: null,
						BlockDurationInSeconds: 10000)
				},
				null));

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

/*
 * Manages the list of client settings profiles kept in global app settings, through an admin web
 * API under ui-api/clientsettings. The two reads share one helper that asserts edit permission,
 * filters the snapshot's profiles and maps each one to a view model using a user lookup. Each
 * write first returns with no change if the ModifyNotAllowed check passes, then checks
 * EditSettings. It then opens a global-scope updater, builds a new profile array with record
 * `with` copies, hands it back and commits. Post turns a form view model into a ClientSettingsDto
 * in which a field is written only when its matching Override flag is set. It serializes the DTO
 * to JSON and stores it as a profile bound to user ids resolved from user names.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.ClientSettings;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Server.Security;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DataExport;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Shared.UserSettings.Dto.Common;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared.Json;
using Oblatix.ManicTime.Shared.Tagging;
using Oblatix.ManicTime.Shared.Tags.Labels;
using Microsoft.AspNetCore.Mvc.NewtonsoftJson;
using Microsoft.Extensions.Primitives;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.ClientSettings
{
	/// <summary>
	/// All routes sit under this prefix; every action also carries [Authorize], and the permission
	/// checks inside each action come on top of that.
	/// </summary>
	[Route("ui-api/clientsettings")]
	public class ClientSettingsController : Controller
	{
		/// <summary>
		/// Source of both the read snapshots used by the GET actions and the Post password
		/// fallback, and of the updaters that every write opens and commits.
		/// </summary>
		private readonly GlobalAppSettings _globalAppSettings;
		/// <summary>
		/// Used only in TransformUsernamesToUserIds, on a Windows host with Windows authentication,
		/// to look up names that are not yet in the user database.
		/// </summary>
		private readonly IWindowsUserFinder _windowsUserFinder;
		private readonly IAuthorizer _authorizer;
		/// <summary>
		/// Fetches or creates users for the Windows accounts found by the finder, so they get user
		/// ids that can go into a profile.
		/// </summary>
		private readonly IUserService _userService;
		/// <summary>
		/// Lists all users, both to turn submitted names into ids and to build the id-to-user
		/// lookup that the view models read.
		/// </summary>
		private readonly IUserDatabase _userDatabase;

		public ClientSettingsController(
			GlobalAppSettings globalAppSettings,
			IWindowsUserFinder windowsUserFinder,
			IAuthorizer authorizer,
			IUserService userService, 
			IUserDatabase userDatabase)
		{
			_globalAppSettings = globalAppSettings;
			_windowsUserFinder = windowsUserFinder;
			_authorizer = authorizer;
			_userService = userService;
			_userDatabase = userDatabase;
		}


		/// <summary>
		/// Returns every profile, because a null id turns off the filter in
		/// GetClientSettingsViewModelAsync; with no profiles it returns an empty array.
		/// </summary>
		[HttpGet]
		[Authorize]
		public Task<ClientSettingsGetViewModel[]> Get(CancellationToken cancellationToken)
		{
			return GetClientSettingsViewModelAsync(null, cancellationToken);
		}
		
		/// <summary>
		/// SingleOrDefault yields null when no profile has this id, and throws if two profiles
		/// share it.
		/// </summary>
		[HttpGet("getById")]
		[Authorize]
		public async Task<ClientSettingsGetViewModel> GetById(string guid, CancellationToken cancellationToken)
		{
			var viewModels = await GetClientSettingsViewModelAsync(guid, cancellationToken);
			return viewModels.SingleOrDefault();
		}

		/// <summary>
		/// Flips Enabled on one profile. A failed permission check ends the request with no change
		/// and no error, so the caller cannot tell a refusal from a success.
		/// </summary>
		[HttpPost("toggleEnabled")]
		[Authorize]
		public async Task ToggleEnabled(string guid, CancellationToken cancellationToken)
		{
			// A true result for ModifyNotAllowed means changes are blocked, so this test reads the
			// opposite way from the EditSettings test below it.
			var modifyNotAllowed = await 
				_authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed, cancellationToken);

			if (modifyNotAllowed)
			{
				return;
			}
			
			var canEdit = await _authorizer.IsAuthorizedAsync(
				Operation.EditSettings,
				cancellationToken);

			if (!canEdit)
			{
				return;
			}
			
			// The updater is opened and committed with CancellationToken.None, so the request's
			// token does not cancel these steps; `using` disposes it on every path, including the
			// throw below.
			using var updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync(
				CancellationToken.None);
			
			var clientSettings = updater.GetClientSettings();

			// Ids are compared as exact strings; an unknown id throws before anything is set or
			// committed.
			var setting = clientSettings
				.Profiles
				.FirstOrDefault(a => a.Id == guid);

			if (setting == null)
			{
				throw new InvalidOperationException("Client settings not found");
			}

			// The profile records are immutable, so a new array is built in which only the
			// matching entry is swapped for a copy with Enabled negated. Order is kept: toggling B
			// in [A(on), B(off)] gives [A(on), B(on)].
			clientSettings = clientSettings with
			{
				Profiles = clientSettings
					.Profiles
					.Select(a => a.Id != setting.Id ? a : setting with { Enabled = !setting.Enabled })
					.ToArray(),
			};

			updater.SetClientSettings(clientSettings);

			// The changed settings were only handed to the updater above; this call commits them.
			await updater.CommitAsync(CancellationToken.None);
		}
		
		/// <summary>
		/// Copies an existing profile's Content into a new profile with a fresh GUID id, the given
		/// name, no users and Enabled false, added at the end of the list. Its user list is empty
		/// rather than null, so Post does not count it as a second profile that applies to all
		/// users.
		/// </summary>
		[HttpPost("clone")]
		[Authorize]
		public async Task Clone(string guid, string name, CancellationToken cancellationToken)
		{
			var modifyNotAllowed = await 
				_authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed, cancellationToken);

			if (modifyNotAllowed)
			{
				return;
			}
			
			var canEdit = await _authorizer.IsAuthorizedAsync(
				Operation.EditSettings,
				cancellationToken);

			if (!canEdit)
			{
				return;
			}
			
			using var updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync(
				CancellationToken.None);
			
			var clientSettings = updater.GetClientSettings();

			var setting = clientSettings
				.Profiles
				.FirstOrDefault(a => a.Id == guid);

			if (setting == null)
			{
				throw new InvalidOperationException("Client settings not found");
			}
         
			// Constructor order is id, name, user ids, content, enabled; the same order is used in
			// Post.
			var cloned = new ClientSettingsProfile(
				Guid.NewGuid().ToString(),
				name,
				Array.Empty<int>(),
				setting.Content,
				false);
			
			clientSettings = clientSettings with
			{
				Profiles = clientSettings.Profiles.Append(cloned).ToArray(),
			};

			updater.SetClientSettings(clientSettings);

			await updater.CommitAsync(CancellationToken.None);
		}

		/// <summary>
		/// Removes the profile with this id. An unknown id leaves the list as it was, but it is
		/// still set and committed, and no error is raised.
		/// </summary>
		[HttpPost("delete")]
		[Authorize]
		public async Task Delete(string guid, CancellationToken cancellationToken)
		{
			var modifyNotAllowed = await 
				_authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed, cancellationToken);

			if (modifyNotAllowed)
			{
				return;
			}
			
			var canEdit = await _authorizer.IsAuthorizedAsync(
				Operation.EditSettings,
				cancellationToken);

			if (!canEdit)
			{
				return;
			}
			
			using var updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None);
			
			var clientSettings = updater.GetClientSettings();

			// Where is lazy; the filter only runs when ToArray is called inside the `with`
			// expression below.
			var items = clientSettings
				.Profiles
				.Where(a => a.Id != guid);
			
			clientSettings = clientSettings with
			{
				Profiles = items?.ToArray(),
			};

			updater.SetClientSettings(clientSettings);

			await updater.CommitAsync(CancellationToken.None);
		}

		/// <summary>
		/// Creates or replaces one profile from the admin form. Every setting is written into a
		/// fresh DTO rather than merged into the stored one; the only values read from the stored
		/// profile are the two passwords when they are left unchanged.
		/// </summary>
		[HttpPost]
		[Authorize]
		public async Task Post(
			[FromBody]
			ClientSettingsPostViewModel clientSettingsViewModel,
			CancellationToken cancellationToken)
		{
			try
			{
				var modifyNotAllowed = await 
					_authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed, cancellationToken);

				if (modifyNotAllowed)
				{
					return;
				}
			
				// EditSettings is asserted here, where the other writes test it and return
				// quietly.
				await _authorizer.AssertAuthorizationAsync(
					Operation.EditSettings,
					CancellationToken.None);

				// General and Tracking are always created here, so later blocks assign into them
				// directly. Every other section is created with ??= only when one of its fields is
				// first written, and stays null otherwise.
				var jsonSettings = new ClientSettingsDto
				{
					General = new ClientSettingsGeneralDto
					{
						AllowEditSettings = clientSettingsViewModel.AllowUserSettingsEdit,
					},
					
					Tracking = new ClientSettingsTrackingDto
					{
						AllowOffTheRecord = clientSettingsViewModel.AllowUserOffTheRecord,
					},
				};
			
				// The stored profile is read from a snapshot, not from the updater opened later,
				// and only when a password must be kept. Lazy makes sure it is deserialized at
				// most once, even when both the database and the proxy password need it.
				var lazySettings = new Lazy<ClientSettingsDto>(() =>
				{
					var settings = _globalAppSettings.GetSnapshot()
						.GetClientSettings()
						.DeserializeProfile(clientSettingsViewModel.Guid);

					settings.EnsureApplicable(false);

					return settings;
				});

				// When UpdatePassword is false, the forced password stored in the profile carries
				// over, so saving the form without touching the field keeps it. A new password is
				// trimmed first, so "  abc " is stored as "abc".
				if (clientSettingsViewModel.PasswordOverride)
				{
					jsonSettings.Database = new ClientSettingsDatabaseDto
					{
						ForcedPassword = clientSettingsViewModel.UpdatePassword
							? clientSettingsViewModel.Password.Trim()
							: lazySettings.Value?.Database?.ForcedPassword 
					};
				}

				if (clientSettingsViewModel.ShowAwayViewOverride)
				{
					// PrivacyAndNotifications is shared by several flags below; ??= lets whichever
					// one comes first create it while the others reuse it.
					jsonSettings.PrivacyAndNotifications ??= new ClientSettingsPrivacyAndNotificationsDto();
					jsonSettings.PrivacyAndNotifications.ComingFromAwayNotification = clientSettingsViewModel.ShowAwayView;
				}

				if (clientSettingsViewModel.EnableScreenshotsOverride)
				{
					jsonSettings.Screenshots ??= new ClientSettingsScreenshotsDto();
					jsonSettings.Screenshots.Enabled = clientSettingsViewModel.EnableScreenshots;
				}
			
				if (clientSettingsViewModel.TrackWindowTitlesOverride)
				{
					jsonSettings.Tracking.TrackWindowTitles = clientSettingsViewModel.TrackWindowTitles;
				}
			
				if (clientSettingsViewModel.TrackPrivateBrowsingOverride)
				{
					jsonSettings.Tracking.TrackPrivateBrowsing = clientSettingsViewModel.TrackPrivateBrowsing;
				}
			
				if (clientSettingsViewModel.KeepUiRunningWhenClosedOverride)
				{
					jsonSettings.General.KeepUiRunningWhenClosed = clientSettingsViewModel.KeepUiRunningWhenClosed;
				}
			
				if (clientSettingsViewModel.AlwaysRunMinimizedOverride)
				{
					jsonSettings.General.AlwaysRunMinimized = clientSettingsViewModel.AlwaysRunMinimized;
				}
			
				if (clientSettingsViewModel.StartWhenWindowsStartsOverride)
				{
					jsonSettings.General.StartWhenWindowsStarts = clientSettingsViewModel.StartWhenWindowsStarts;
				}
			
				if (clientSettingsViewModel.ProcessMonitorEnabledOverride)
				{
					jsonSettings.General.ProcessMonitorEnabled = clientSettingsViewModel.ProcessMonitorEnabled;
				}
			
				if (clientSettingsViewModel.FirstDayOfWeekOverride)
				{
					jsonSettings.General.FirstDayOfWeek = clientSettingsViewModel.FirstDayOfWeek;
				}
			
				if (clientSettingsViewModel.DayStartShiftOverride)
				{
					jsonSettings.Display ??= new ClientSettingsDisplayDto();
					jsonSettings.Display.DayStartShift = clientSettingsViewModel.DayStartShift;
				}
			
				// One override flag controls three tracking values together; they are written as a
				// group or not at all.
				if (clientSettingsViewModel.TrackAwayWithIdleTimeOverride)
				{
					jsonSettings.Tracking.TreatSoundAsActive = clientSettingsViewModel.TreatSoundAsActive;
					jsonSettings.Tracking.TrackAwayWithIdleTime = clientSettingsViewModel.TrackAwayWithIdleTime;
					jsonSettings.Tracking.AwayWhenInactiveFor = clientSettingsViewModel.AwayWhenInactiveFor;
				
				}
			
				if (clientSettingsViewModel.MinActivityDurationOverride)
				{
					jsonSettings.Tracking.MinActivityDuration = clientSettingsViewModel.MinActivityDuration;
				}
			
				if (clientSettingsViewModel.TrackFaviconsOverride)
				{
					jsonSettings.Tracking.TrackFavicons = clientSettingsViewModel.TrackFavicons;
				}
			
				if (clientSettingsViewModel.ShowTrayIconOverride)
				{
					jsonSettings.PrivacyAndNotifications ??= new ClientSettingsPrivacyAndNotificationsDto();
					jsonSettings.PrivacyAndNotifications.ShowTrayIcon = clientSettingsViewModel.ShowTrayIcon;
				}

				if (clientSettingsViewModel.ShowAwayViewIfStopwatchIsRunningOverride)
				{
					jsonSettings.PrivacyAndNotifications ??= new ClientSettingsPrivacyAndNotificationsDto();
					jsonSettings.PrivacyAndNotifications.ShowAwayViewIfStopwatchIsRunning = 
						clientSettingsViewModel.ShowAwayViewIfStopwatchIsRunning;
				
				}
			
				if (clientSettingsViewModel.ShowAwayViewAlwaysAfterUnlockOverride)
				{
					jsonSettings.Tracking.ShowAwayViewAlwaysAfterUnlock = 
						clientSettingsViewModel.ShowAwayViewAlwaysAfterUnlock;
				}
			
				if (clientSettingsViewModel.SnapPeriodOverride)
				{
					jsonSettings.Display ??= new ClientSettingsDisplayDto();
					jsonSettings.Display.SnapPeriod = clientSettingsViewModel.SnapPeriod;
				}
			
				if (clientSettingsViewModel.LoginRequiredOverride)
				{
					jsonSettings.Tagging ??= new ClientSettingsTaggingDto();
					jsonSettings.Tagging.LoginRequired = clientSettingsViewModel.LoginRequired;
				}
			
				if (clientSettingsViewModel.ReminderIntervalOverride)
				{
					jsonSettings.Tagging ??= new ClientSettingsTaggingDto();
					jsonSettings.Tagging.ReminderInterval = clientSettingsViewModel.ReminderInterval;
				}
			
				if (clientSettingsViewModel.TrackOnCloseOverride)
				{
					jsonSettings.PrivacyAndNotifications ??= new ClientSettingsPrivacyAndNotificationsDto();
					jsonSettings.PrivacyAndNotifications.TrackOnClose = clientSettingsViewModel.TrackOnClose;
				}
			
				if (clientSettingsViewModel.LockOnCloseOverride)
				{
					jsonSettings.PrivacyAndNotifications ??= new ClientSettingsPrivacyAndNotificationsDto();
					jsonSettings.PrivacyAndNotifications.LockOnClose = clientSettingsViewModel.LockOnClose;
				}
			
				if (clientSettingsViewModel.TooltipDisplayOverride)
				{
					// Screenshot settings sit two levels deep under Tracking, so every block that
					// writes one creates both levels if they are missing.
					jsonSettings.Tracking.Screenshots ??= new ClientSettingsTrackingScreenshotsDto();
					jsonSettings.Tracking.Screenshots.Settings ??= new ClientSettingsTrackingScreenshotsSettingsDto();

					jsonSettings.Tracking.Screenshots.Settings.TooltipDisplay = clientSettingsViewModel.TooltipDisplay;
				}
			
				if (clientSettingsViewModel.CaptureModeOverride)
				{
					jsonSettings.Tracking.Screenshots ??= new ClientSettingsTrackingScreenshotsDto();
					jsonSettings.Tracking.Screenshots.Settings ??= new ClientSettingsTrackingScreenshotsSettingsDto();

					jsonSettings.Tracking.Screenshots.Settings.CaptureMode = clientSettingsViewModel.CaptureMode;
				}
			
				if (clientSettingsViewModel.IntervalOverride)
				{
					jsonSettings.Tracking.Screenshots ??= new ClientSettingsTrackingScreenshotsDto();
					jsonSettings.Tracking.Screenshots.Settings ??= new ClientSettingsTrackingScreenshotsSettingsDto();

					jsonSettings.Tracking.Screenshots.Settings.Interval = clientSettingsViewModel.Interval;
				}
			
				if (clientSettingsViewModel.FormatOverride)
				{
					jsonSettings.Tracking.Screenshots ??= new ClientSettingsTrackingScreenshotsDto();
					jsonSettings.Tracking.Screenshots.Settings ??= new ClientSettingsTrackingScreenshotsSettingsDto();

					jsonSettings.Tracking.Screenshots.Settings.Format = clientSettingsViewModel.Format;
				}
			
				if (clientSettingsViewModel.ResolutionScaleOverride)
				{
					jsonSettings.Tracking.Screenshots ??= new ClientSettingsTrackingScreenshotsDto();
					jsonSettings.Tracking.Screenshots.Settings ??= new ClientSettingsTrackingScreenshotsSettingsDto();

					jsonSettings.Tracking.Screenshots.Settings.ResolutionScale = clientSettingsViewModel.ResolutionScale;
				}
			
				if (clientSettingsViewModel.QualityOverride)
				{
					jsonSettings.Tracking.Screenshots ??= new ClientSettingsTrackingScreenshotsDto();
					jsonSettings.Tracking.Screenshots.Settings ??= new ClientSettingsTrackingScreenshotsSettingsDto();

					jsonSettings.Tracking.Screenshots.Settings.Quality = clientSettingsViewModel.Quality;
				}
			
			
				if (clientSettingsViewModel.DoNotObserveApplicationChangeOverride)
				{
					jsonSettings.Tracking.Screenshots ??= new ClientSettingsTrackingScreenshotsDto();
					jsonSettings.Tracking.Screenshots.Settings ??= new ClientSettingsTrackingScreenshotsSettingsDto();

					jsonSettings.Tracking.Screenshots.Settings.DoNotObserveApplicationChange = 
						clientSettingsViewModel.DoNotObserveApplicationChange;
				}
			
				if (clientSettingsViewModel.MaxEnvironmentDirSizeOverride)
				{
					jsonSettings.Screenshots ??= new ClientSettingsScreenshotsDto();
					jsonSettings.Screenshots.MaxEnvironmentDirSize = clientSettingsViewModel.MaxEnvironmentDirSize;
				}
			
				if (clientSettingsViewModel.ScreenshotsDirOverride)
				{
					jsonSettings.Screenshots ??= new ClientSettingsScreenshotsDto();
					jsonSettings.Screenshots.Dir = clientSettingsViewModel.ScreenshotsDir;
				}

				if (clientSettingsViewModel.KeepDaysOverride)
				{
					jsonSettings.Screenshots ??= new ClientSettingsScreenshotsDto();
					jsonSettings.Screenshots.KeepDays = clientSettingsViewModel.KeepDays;
				}

				// ScheduledBackup is always created, unlike the other sections. Its Features value
				// is null unless BackupFeatureOverride is set.
				jsonSettings.ScheduledBackup = new ClientSettingsScheduledBackupDto();
				jsonSettings.ScheduledBackup.Features = SetBackupFeatures(clientSettingsViewModel);
				
				if (clientSettingsViewModel.EnableBackupOverride)
				{
					jsonSettings.ScheduledBackup.Enabled = clientSettingsViewModel.EnableBackup;
				}

				// A daily schedule writes only TimeOfDay and leaves DayOfWeek unset. A weekly
				// schedule takes TimeOfWeek as its time of day. The unset DayOfWeek of a daily
				// backup is written again by key after serialization.
				if (clientSettingsViewModel.BackupScheduleOverride)
				{
					if (clientSettingsViewModel.DailyBackup)
					{
						jsonSettings.ScheduledBackup.TimeOfDay = clientSettingsViewModel.TimeOfDay;
					}
					else
					{
						jsonSettings.ScheduledBackup.DayOfWeek = clientSettingsViewModel.DayOfWeek;
						jsonSettings.ScheduledBackup.TimeOfDay = clientSettingsViewModel.TimeOfWeek;
					}
				}
			
				if (clientSettingsViewModel.FileNameOverride)
				{
					jsonSettings.ScheduledBackup.FileName = clientSettingsViewModel.FileName;
				}
			
				if (clientSettingsViewModel.FolderOverride)
				{
					jsonSettings.ScheduledBackup.Folder = clientSettingsViewModel.Folder;
				}
			
				if (clientSettingsViewModel.KeepCountOverride)
				{
					// Keeping all backups is stored as 0, so KeepCountAll true with KeepCount 10
					// stores 0.
					jsonSettings.ScheduledBackup.KeepCount = clientSettingsViewModel.KeepCountAll ? 0 : clientSettingsViewModel.KeepCount;
				}
			
				if (clientSettingsViewModel.ExportDateTimeFormatOverride)
				{
					jsonSettings.Export ??= new ClientSettingsExportDto();
					jsonSettings.Export.DateTimeFormat = clientSettingsViewModel.ExportDateTimeFormat;
				}
			
				if (clientSettingsViewModel.StatisticsTimeSpanFormatOverride)
				{
					jsonSettings.Display ??= new ClientSettingsDisplayDto();
					jsonSettings.Display.StatisticsTimeSpanFormat = clientSettingsViewModel.StatisticsTimeSpanFormat;
				}
			
				if (clientSettingsViewModel.DaySummaryTimeSpanFormatOverride)
				{
					jsonSettings.Display ??= new ClientSettingsDisplayDto();
					jsonSettings.Display.DaySummaryTimeSpanFormat = clientSettingsViewModel.DaySummaryTimeSpanFormat;
				}
			
				if (clientSettingsViewModel.ShowOvernightInactivityOverride)
				{
					jsonSettings.Display ??= new ClientSettingsDisplayDto();
					jsonSettings.Tracking.ShowOvernightInactivity = clientSettingsViewModel.ShowOvernightInactivity;
				}
			
				if (clientSettingsViewModel.RememberZoomRangeOverride)
				{
					jsonSettings.DayView ??= new ClientSettingsDayViewDto();
					jsonSettings.DayView.Zoom ??= new ClientSettingsZoomDto();
					jsonSettings.DayView.Zoom.RememberRange = clientSettingsViewModel.RememberZoomRange;
				}
			
				if (clientSettingsViewModel.ShowNotesOnSummaryOverride)
				{
					jsonSettings.Tagging ??= new ClientSettingsTaggingDto();
					jsonSettings.Tagging.ShowNotesOnSummary = clientSettingsViewModel.ShowNotesOnSummary;
				}
			
				if (clientSettingsViewModel.StopStopwatchOnAppExitOverride)
				{
					jsonSettings.Stopwatch ??= new ClientSettingsStopwatchDto();
					jsonSettings.Stopwatch.StopOnAppExit = clientSettingsViewModel.StopStopwatchOnAppExit;
				}
			
				if (clientSettingsViewModel.DefaultBillableOverride)
				{
					jsonSettings.Tagging ??= new ClientSettingsTaggingDto();

					// Turning billable off writes an explicit empty label list rather than leaving
					// DefaultLabels unset.
					if (clientSettingsViewModel.DefaultBillable)
					{
						jsonSettings.Tagging.DefaultLabels = new[] { Oblatix.ManicTime.Shared.Tags.Labels.TagLabels.Billable };
					}
					else
					{
						jsonSettings.Tagging.DefaultLabels = Array.Empty<string>();
					}
				}
			
				if (clientSettingsViewModel.RecentTagsCountOverride)
				{
					jsonSettings.Tagging ??= new ClientSettingsTaggingDto();
					jsonSettings.Tagging.RecentTagsCount = clientSettingsViewModel.RecentTagsCount;
				}

				if (clientSettingsViewModel.ShowNotesOnSummaryOverride) 
				{
					jsonSettings.Tagging ??= new ClientSettingsTaggingDto();
					jsonSettings.Tagging.ShowNotesOnRecentTags = clientSettingsViewModel.ShowNotesOnRecentTags;
				}
			
				if (clientSettingsViewModel.TagConflictStrategyOverride)
				{
					jsonSettings.Tagging ??= new ClientSettingsTaggingDto();
					// Ask writes no TagConflictStrategy value and sets the section's
					// conflict-strategy override marker to "forbid" instead. Any other choice is
					// mapped to a TagMode and stored as its name, so Overwrite is stored as
					// "Overwrite".
					if (clientSettingsViewModel.TagConflictStrategy == TagConflictStrategy.Ask)
					{
						jsonSettings.Tagging._overrideTagConflictStrategy = "forbid";
					}
					else
					{
						jsonSettings.Tagging.TagConflictStrategy = ConvertToTagModeSettingValue(clientSettingsViewModel.TagConflictStrategy).ToString();
					}
				}
			
				// The schedule and the five tracking lists are filled by helpers that write into
				// the same jsonSettings object.
				ParseJsonTrackingSchedule(
					jsonSettings,
					clientSettingsViewModel.TrackingScheduleOverride,
					clientSettingsViewModel.TrackingScheduleWeekdays,
					clientSettingsViewModel.TrackingScheduleFrom,
					clientSettingsViewModel.TrackingScheduleTo);
			
				ParseJsonTrackingLists(
					jsonSettings,
					clientSettingsViewModel.ApplicationTrackingOverride,
					clientSettingsViewModel.ApplicationTracking,
					clientSettingsViewModel.ApplicationsList,
					clientSettingsViewModel.WebsiteTrackingOverride,
					clientSettingsViewModel.WebSiteTracking,
					clientSettingsViewModel.WebSitesList,
					clientSettingsViewModel.DocumentTrackingOverride,
					clientSettingsViewModel.DocumentTracking,
					clientSettingsViewModel.DocumentsList,
					clientSettingsViewModel.TitleTrackingOverride,
					clientSettingsViewModel.TitleTracking,
					clientSettingsViewModel.TitlesList,
					clientSettingsViewModel.ScreenshotsTrackingOverride,
					clientSettingsViewModel.ScreenshotsTracking,
					clientSettingsViewModel.ScreenshotList);
			
				if (clientSettingsViewModel.CheckForNewVersionOverride)
				{
					jsonSettings.AutomaticVersionCheck ??= new ClientSettingsAutomaticVersionCheckDto();
					jsonSettings.AutomaticVersionCheck.Enabled = clientSettingsViewModel.CheckForNewVersion;
				}

				if (clientSettingsViewModel.ProxyAuthenticationOverride)
				{
					jsonSettings.Connection ??= new ClientSettingsConnectionDto();
					jsonSettings.Connection.Proxy ??= new ClientSettingsConnectionProxyDto();

					// With authentication on, the proxy password is kept from the stored profile
					// unless a new one was sent. With it off, both username and password are set
					// to null.
					if (clientSettingsViewModel.ProxyAuthenticationEnable)
					{
						jsonSettings.Connection.Proxy.Username = clientSettingsViewModel.ProxyAuthenticationUsername;
						jsonSettings.Connection.Proxy.Password = clientSettingsViewModel.UpdateProxyAuthenticationPassword
							? clientSettingsViewModel.ProxyAuthenticationPassword
							: lazySettings.Value?.Connection?.Proxy?.Password; 
					}
					else
					{
						jsonSettings.Connection.Proxy.Username = null;
						jsonSettings.Connection.Proxy.Password = null;
					}
				}

				// The server section is built on every save, whatever Override flags are set.
				// Timelines are added in a fixed order, and only the tag timeline has a Home
				// value.
				var serverSettings = new ClientSettingsServerDto();

				var timelines = new List<ClientSettingsServerTimelineDto>();
				
				if (clientSettingsViewModel.PublishTagTimeline)
				{
					timelines.Add(new ClientSettingsServerTimelineDto { Home = "server", SchemaName = "ManicTime/Tags" });
				}

				if (clientSettingsViewModel.PublishAutoTagTimeline)
				{
					timelines.Add(new ClientSettingsServerTimelineDto { Home = null, SchemaName = "ManicTime/AutoTags" });
				}

				if (clientSettingsViewModel.PublishComputerUsageTimeline)
				{
					timelines.Add(new ClientSettingsServerTimelineDto { Home = null, SchemaName = "ManicTime/ComputerUsage" });
				}

				if (clientSettingsViewModel.PublishApplicationsTimeline)
				{
					timelines.Add(new ClientSettingsServerTimelineDto { Home = null, SchemaName = "ManicTime/Applications" });
				}

				if (clientSettingsViewModel.PublishDocumentsTimeline)
				{
					timelines.Add(new ClientSettingsServerTimelineDto { Home = null, SchemaName = "ManicTime/Documents" });
				}

				if (clientSettingsViewModel.PublishLocations)
				{
					timelines.Add(new ClientSettingsServerTimelineDto { Home = null, SchemaName = "ManicTime/Locations" });
				}

				if (clientSettingsViewModel.PublishPhoneCalls)
				{
					timelines.Add(new ClientSettingsServerTimelineDto { Home = null, SchemaName = "ManicTime/PhoneCalls" });
				}

				serverSettings.Timelines = timelines.ToArray();

				// Publishing or blurring screenshots takes effect only if a computer usage,
				// applications or documents timeline is published. For example, PublishScreenshots
				// true with only the tag timeline selected stores PublishScreenshots false.
				var screenshotRequired = 
					clientSettingsViewModel.PublishComputerUsageTimeline 
					|| clientSettingsViewModel.PublishApplicationsTimeline
					|| clientSettingsViewModel.PublishDocumentsTimeline;

				if (screenshotRequired && clientSettingsViewModel.PublishScreenshots)
				{
					serverSettings.PublishScreenshots = true;
				}
				else
				{
					serverSettings.PublishScreenshots = false;
				}

				if (clientSettingsViewModel.UserCanChangePublishScreenshotsSetting)
				{
					serverSettings._overridePublishScreenshots = "allow";
				}

				if (screenshotRequired && clientSettingsViewModel.BlurScreenshots)
				{
					serverSettings.BlurScreenshots = true;
				}
				else
				{
					serverSettings.BlurScreenshots = false; 
				}

				// The interval arrives as text. "15" sets SyncInterval to 15, while empty or
				// non-numeric text leaves SyncInterval as the DTO created it.
				if (Int32.TryParse(clientSettingsViewModel.PublishInterval, out var syncInterval))
				{
					serverSettings.SyncInterval = syncInterval;
				}

				if (clientSettingsViewModel.UserCanChangePublishSettings)
				{
					serverSettings._overrideTimelines = "allow";
				}
			
				// AllowSyncPause is written only when it is false; true leaves the DTO's own
				// value.
				if (!clientSettingsViewModel.AllowSyncPause)
				{
					serverSettings.AllowSyncPause = clientSettingsViewModel.AllowSyncPause;
				}

				// EnsureApplicable runs before Server is attached, so the server section built
				// above is added afterwards and this call does not touch it.
				jsonSettings.EnsureApplicable();
				
				jsonSettings._override = "forbid";
			
				jsonSettings.Server = serverSettings;

				// Two values that are meant to be null are re-applied by dotted key path onto the
				// serialized JSON with DynamicSettings.Update: DayOfWeek for a daily backup, and
				// TagConflictStrategy for Ask. The key paths are the camel-case names of the
				// serialized fields.
				var shouldKeepNullDayOfWeekForBackup = 
					clientSettingsViewModel.DailyBackup
					&& clientSettingsViewModel.BackupScheduleOverride;

				var shouldKeepNullTagMode = 
					clientSettingsViewModel.TagConflictStrategy == TagConflictStrategy.Ask
					&& clientSettingsViewModel.TagConflictStrategyOverride;
			
				// The updater is opened only after the DTO is fully built; the snapshot read by
				// lazySettings is separate from it.
				using var updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None);
			
				var dynamicSettings = new DynamicSettings(JsonConvert.SerializeObject(jsonSettings,
					JsonSettings.Default));

				if (shouldKeepNullDayOfWeekForBackup)
				{
					dynamicSettings = dynamicSettings.Update("scheduledBackup.dayOfWeek", jsonSettings.ScheduledBackup.DayOfWeek);
				}

				if (shouldKeepNullTagMode)
				{
					dynamicSettings = dynamicSettings.Update("tagging.tagConflictStrategy", jsonSettings.Tagging.TagConflictStrategy);
				}

				var clientSettings = updater.GetClientSettings();
         
				var parsedUsernames = clientSettingsViewModel.Users;

				// A null Users array gives null ids, which the check below treats as a profile for
				// all users. An empty array gives an empty id list.
				var userIds = await TransformUsernamesToUserIds(parsedUsernames, cancellationToken);

				// With no Guid this becomes a new profile with a fresh id. A missing Enabled value
				// is saved as false.
				var clientSettingsItem = new ClientSettingsProfile(
					clientSettingsViewModel.Guid ?? Guid.NewGuid().ToString(),
					clientSettingsViewModel.Name,
					userIds,
					dynamicSettings.Serialize(),
					clientSettingsViewModel.Enabled ?? false);

				// User ids that any other profile already lists are dropped from this one. If
				// another profile holds [1, 2] and this one asks for [2, 3], it is saved with [3].
				clientSettingsItem = RemoveAlreadyUsedUserids(clientSettings, clientSettingsItem);
			
				var existingSetting = clientSettings
					.Profiles
					.FirstOrDefault(a => a.Id == clientSettingsViewModel.Guid);
			
				// Only allow to save 1 setting that applies to all users
				if (clientSettingsItem.UserIds == null
				    && clientSettings.Profiles
					    .FirstOrDefault(a => a.Id != clientSettingsItem.Id && a.UserIds == null) != null)
				{
					// A refused save ends without error; the caller gets the same empty response
					// as for a stored one.
					return;
				}
			
				// An existing profile is replaced where it stands, keeping the list order. A null
				// list becomes a one-element array. Otherwise the profile is added at the end,
				// which also covers a Post with no Guid, since its fresh id matches nothing.
				if (existingSetting != null)
				{
					clientSettings = clientSettings with
					{
						Profiles = clientSettings
							.Profiles
							.Select(a => a.Id == clientSettingsItem.Id ? clientSettingsItem : a)
							.ToArray(),
					};
				}
				else if (clientSettings.Profiles == null)
				{
					clientSettings = clientSettings with
					{
						Profiles = new[] { clientSettingsItem },
					};
				}
				else
				{
					clientSettings = clientSettings with
					{
						Profiles = clientSettings
							.Profiles.Append(clientSettingsItem).ToArray(),
					};
				}

				updater.SetClientSettings(clientSettings);

				await updater.CommitAsync(CancellationToken.None);
			}
			catch (Exception)
			{
				throw;
			}
		}

		/// <summary>
		/// Resolves submitted names to user ids: null stays null, and empty stays empty. Names are
		/// matched against the user database ignoring case. Without Windows authentication, names
		/// not found in the database are dropped. With Windows authentication on a Windows host,
		/// unmatched names are looked up as Windows accounts and fetched or created. For example,
		/// ["Ann", "bob"] with only "ann" in the database returns Ann's id, and "bob" is added only
		/// in the Windows case.
		/// </summary>
		private async Task<int[]> TransformUsernamesToUserIds(string[] parsedUsernames, CancellationToken cancellationToken)
		{
			if (parsedUsernames == null)
			{
				return null;
			}

			if (!parsedUsernames.Any())
			{
				return Array.Empty<int>();
			}

			var existingUsers = (await _userDatabase.GetAllUsersAsync(cancellationToken))
				.Where(a => parsedUsernames.Any(c => a.Username.Equals(c, StringComparison.OrdinalIgnoreCase))).ToArray();

			var authenticationMethod = _globalAppSettings.GetSnapshot().AuthenticationType();

			// Any authentication type other than the exact string "Windows" returns only users who
			// already exist.
			if (authenticationMethod != "Windows")
			{
				return existingUsers.Select(a => a.UserId).ToArray();
			}

			// OperatingSystem.IsWindows guards the Windows account lookup; on other systems the
			// list is empty. Names that already matched a database user are removed ignoring case,
			// and names the finder cannot resolve are dropped.
			var windowsUsers = OperatingSystem.IsWindows()
				? parsedUsernames
					.Except(existingUsers.Select(a => a.Username).Distinct(StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase)
					.Select(_windowsUserFinder.Find)
					.Where(a => a != null)
					.Cast<IUserSource>()
					.ToArray()
				: Array.Empty<IUserSource>();

			var newUsers = await _userService.GetOrCreateUsersAsync(windowsUsers, cancellationToken);

			// Union drops duplicates using the user type's default equality before the ids are
			// taken.
			return existingUsers.Union(newUsers).Select(a => a.UserId).ToArray();
		}

		/// <summary>
		/// A null or empty user list is returned unchanged, so profiles for all users and profiles
		/// with no users skip the filtering.
		/// </summary>
		private ClientSettingsProfile RemoveAlreadyUsedUserids(Oblatix.ManicTime.Server.ClientSettings.ClientSettings existingSettings, ClientSettingsProfile clientSettingsProfile)
		{
			if (clientSettingsProfile.UserIds != null && clientSettingsProfile.UserIds.Count > 0)
			{
				return clientSettingsProfile with
				{
					UserIds = clientSettingsProfile.UserIds.Except(existingSettings
							.Profiles
							.Where(a => a.Id != clientSettingsProfile.Id && a.UserIds != null)
							.SelectMany(a => a.UserIds))
						.ToArray(),
				};
			}

			return clientSettingsProfile;
		}

		/// <summary>
		/// Shared by Get and GetById: asserts EditSettings with the request token, reads a
		/// snapshot, and keeps either every profile or the one with a matching id.
		/// </summary>
		private async Task<ClientSettingsGetViewModel[]> GetClientSettingsViewModelAsync(string itemId, CancellationToken cancellationToken)
		{
			await _authorizer.AssertAuthorizationAsync(
				Operation.EditSettings,
				cancellationToken);

			var clientSettings = _globalAppSettings.GetSnapshot().GetClientSettings();
				
			var selectedItems = clientSettings.Profiles
				.Where(a =>
				{
					return itemId == null || a.Id == itemId;
				})
				.ToArray();

			// Returns before loading users when nothing matched, so an unknown id costs no user
			// query.
			if (!selectedItems.Any())
			{
				return Array.Empty<ClientSettingsGetViewModel>();
			}

			// All users are loaded once into a lookup by UserId, and CreateFromResult reads it for
			// every profile instead of querying per profile.
			var usersByUserIds = (await _userDatabase.GetAllUsersAsync(cancellationToken))
				.ToDictionary(a => a.UserId);

			return selectedItems.Select(a => 
				ClientSettingsGetViewModel.CreateFromResult(a, usersByUserIds))
				.ToArray();
		}

		/// <summary>
		/// Splits the text with SplitIntoLines, dropping empty entries, then trims each one; null
		/// gives an empty array. For example, the lines " a.exe" and "b.exe " become "a.exe" and
		/// "b.exe".
		/// </summary>
		static string[] SplitTrackingList(string list)
		{
			return list?.SplitIntoLines(StringSplitOptions.RemoveEmptyEntries).Select(a => a.Trim()).ToArray() ?? Array.Empty<string>();
		}
		
		/// <summary>
		/// Writes nothing unless the override is on and weekdays were sent. Every listed weekday
		/// gets the same single tracking window. An empty, non-null weekday array still creates a
		/// schedule, with no days in it.
		/// </summary>
		private void ParseJsonTrackingSchedule(
			ClientSettingsDto jsonSettings,
			bool trackingScheduleOverride,
			string[] trackingScheduleWeekdays,
			string trackingScheduleFrom,
			string trackingScheduleTo)
		{
			if (!trackingScheduleOverride || trackingScheduleWeekdays == null)
			{
				return;
			}

			// TimeSpan.Parse throws on text it cannot read, and Post lets that error propagate.
			// "8:30" becomes 08:30 and is written back as "08:30".
			var trackFrom = TimeSpan.Parse(trackingScheduleFrom);
			var trackTo = TimeSpan.Parse(trackingScheduleTo);
			
			// Each weekday arrives as a string and is parsed with Int32.Parse, so "1" becomes day
			// 1, and non-numeric text throws.
			jsonSettings.Tracking.Schedule = new ClientSettingsTrackingScheduleDto
			{
				Days = trackingScheduleWeekdays.Select(a => new ClientSettingsTrackingScheduleDayDto
				{
					DayOfWeek = Int32.Parse(a),
					TrackingEnabled = new[]
					{
						new ClientSettingsTrackingScheduleDayTrackingEnabledDto
						{
							StartTimeOfDay = $"{trackFrom:hh\\:mm}",
							EndTimeOfDay = $"{trackTo:hh\\:mm}",
						
						}
					},
				}).ToArray(),
			};
		}

		/// <summary>
		/// Handles five categories the same way: "only" sets that category's whitelist, "except"
		/// sets its blacklist, and "all" sets an empty blacklist. Any other mode leaves only the
		/// created container. Applications, websites, documents and titles share
		/// Tracking.TrackingLists, while screenshots use Tracking.Screenshots.Settings. Each save
		/// writes at most one of the two lists per category.
		/// </summary>
		private void ParseJsonTrackingLists(
			ClientSettingsDto jsonSettings,
			bool applicationTrackingOverride,
			string applicationTracking,
			string applicationList,
			
			bool websiteTrackingOverride,
			string websiteTracking,
			string websiteList,

			bool documentTrackingOverride,
			string documentTracking,
			string documentList,

			bool titleTrackingOverride,
			string titleTracking,
			string titleList,

			bool screenshotsTrackingOverride,
			string screenshotsTracking,
			string screenshotList)
		{
			if (applicationTrackingOverride)
			{
				jsonSettings.Tracking.TrackingLists ??= new ClientSettingsTrackingTrackingListDto();
				
				if (applicationTracking == "only")
				{
					jsonSettings.Tracking.TrackingLists.ProcessWhitelist = SplitTrackingList(applicationList);
				}
				else if (applicationTracking == "except")
				{
					jsonSettings.Tracking.TrackingLists.ProcessBlacklist = SplitTrackingList(applicationList);
				}
				else if (applicationTracking == "all")
				{
					jsonSettings.Tracking.TrackingLists.ProcessBlacklist = Array.Empty<string>();
				}
			}
			
			if (websiteTrackingOverride)
			{
				jsonSettings.Tracking.TrackingLists ??= new ClientSettingsTrackingTrackingListDto();
				
				if (websiteTracking == "only")
				{
					jsonSettings.Tracking.TrackingLists.WebsiteWhitelist = SplitTrackingList(websiteList);
				}
				else if (websiteTracking == "except")
				{
					jsonSettings.Tracking.TrackingLists.WebsiteBlacklist = SplitTrackingList(websiteList);
				}
				else if (websiteTracking == "all")
				{
					jsonSettings.Tracking.TrackingLists.WebsiteBlacklist = Array.Empty<string>();
				}
			}
			
			if (documentTrackingOverride)
			{
				jsonSettings.Tracking.TrackingLists ??= new ClientSettingsTrackingTrackingListDto();
				
				if (documentTracking == "only")
				{
					jsonSettings.Tracking.TrackingLists.DocumentWhitelist = SplitTrackingList(documentList);
				}
				else if (documentTracking == "except")
				{
					jsonSettings.Tracking.TrackingLists.DocumentBlacklist = SplitTrackingList(documentList);
				}
				else if (documentTracking == "all")
				{
					jsonSettings.Tracking.TrackingLists.DocumentBlacklist = Array.Empty<string>();
				}
			}
			
			if (titleTrackingOverride)
			{
				jsonSettings.Tracking.TrackingLists ??= new ClientSettingsTrackingTrackingListDto();
				
				if (titleTracking == "only")
				{
					jsonSettings.Tracking.TrackingLists.TitleWhitelist = SplitTrackingList(titleList);
				}
				else if (titleTracking == "except")
				{
					jsonSettings.Tracking.TrackingLists.TitleBlacklist = SplitTrackingList(titleList);
				}
				else if (titleTracking == "all")
				{
					jsonSettings.Tracking.TrackingLists.TitleBlacklist = Array.Empty<string>();
				}
			}
			
			// Screenshot lists go two levels deep, so both levels are created first, in the same
			// way as the screenshot blocks in Post.
			if (screenshotsTrackingOverride)
			{
				jsonSettings.Tracking.Screenshots ??= new ClientSettingsTrackingScreenshotsDto();
				jsonSettings.Tracking.Screenshots.Settings ??= new ClientSettingsTrackingScreenshotsSettingsDto();

				if (screenshotsTracking == "only")
				{
					jsonSettings.Tracking.Screenshots.Settings.ProcessWhitelist = SplitTrackingList(screenshotList);
				}
				else if (screenshotsTracking == "except")
				{
					jsonSettings.Tracking.Screenshots.Settings.ProcessBlacklist = SplitTrackingList(screenshotList);
				}
				else if (screenshotsTracking == "all")
				{
					jsonSettings.Tracking.Screenshots.Settings.ProcessBlacklist = Array.Empty<string>();
				}
			}
		}

		/// <summary>
		/// Returns null when BackupFeatureOverride is off, so no feature list is written. Otherwise
		/// CoreDatabase is always included and the other two are added when enabled. For example,
		/// screenshots on and reports off gives ["CoreDatabase", "Screenshots"].
		/// </summary>
		private string[] SetBackupFeatures(ClientSettingsPostViewModel clientSettingsViewModel)
		{
			var features = new List<BackupFeature>();
				
			if (clientSettingsViewModel.BackupFeatureOverride)
			{
				features.Add(BackupFeature.CoreDatabase);

				if (clientSettingsViewModel.ReportsDatabaseFeatureEnabled)
				{
					features.Add(BackupFeature.ReportsDatabase);
				}

				if (clientSettingsViewModel.ScreenshotsFeatureEnabled)
				{
					features.Add(BackupFeature.Screenshots);
				}

				return 
					features.Distinct().Select(a => a.ToString()).ToArray();
			}

			return null;
		}

		/// <summary>
		/// Ask has no TagMode of its own and maps to null, as does any value not listed. Post
		/// handles Ask before calling this method.
		/// </summary>
		private TagMode? ConvertToTagModeSettingValue(TagConflictStrategy strategy)
		{
			return strategy switch
			{
				TagConflictStrategy.Ask => null,
				TagConflictStrategy.DoubleTag => TagMode.DoubleTag,
				TagConflictStrategy.FillBlanks => TagMode.FillBlanks,
				TagConflictStrategy.Overwrite => TagMode.Overwrite,
				_ => null
			};
		}
	}
}

/*
 * Carries one client settings profile from the admin page's form to the server as flat properties,
 * one per field. Most settings pair a value with a bool flag named after it plus "Override". Some
 * values stand without a flag of their own, such as the publish, permission, proxy credential and
 * list fields. A few flags, such as BackupFeatureOverride and BackupScheduleOverride, have no
 * value of the same name. Value types left out of the post take their defaults (false, 0 or an
 * enum's zero value), so a missing flag reads as false.
 */
using Oblatix.ManicTime.Server.ClientSettings.Dto;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.ClientSettings;

/// <summary>
/// A client settings profile as the admin page sends it: its users (null: everyone else), and per setting an "...Override" flag
/// saying whether the profile sets it and the value. Durations are in the client's units; lists are one entry a line.
/// </summary>
public class ClientSettingsPostViewModel
{
	/// <summary>
	/// A string rather than a Guid, so nothing in this type checks its format; null when the post
	/// carries none.
	/// </summary>
	public string? Guid { get; set; }

	public string? Name { get; set; }

	/// <summary>
	/// Null and an empty array are distinct values; only null carries the everyone-else meaning the
	/// class summary gives.
	/// </summary>
	public string[]? Users { get; set; }

	/// <summary>
	/// Nullable, unlike the settings below: null means the post did not say, which a plain bool
	/// could not tell apart from false.
	/// </summary>
	public bool? Enabled { get; set; }

	/// <summary>
	/// A permission with no Override flag; its default of false cannot be told apart from a value
	/// left out of the post.
	/// </summary>
	public bool AllowSyncPause { get; set; }

	public bool AllowUserOffTheRecord { get; set; }

	public bool AllowUserSettingsEdit { get; set; }

	public bool AlwaysRunMinimized { get; set; }

	public bool AlwaysRunMinimizedOverride { get; set; }

	public string? ApplicationTracking { get; set; }

	public bool ApplicationTrackingOverride { get; set; }

	public string? ApplicationsList { get; set; }

	/// <summary>
	/// Has no flag of its own, so 0 stands both for a posted zero and for a missing value.
	/// </summary>
	public int AwayWhenInactiveFor { get; set; }

	/// <summary>
	/// No property named BackupFeature exists here, and none named BackupSchedule exists for the
	/// flag below.
	/// </summary>
	public bool BackupFeatureOverride { get; set; }

	public bool BackupScheduleOverride { get; set; }

	public bool BlurScreenshots { get; set; }

	/// <summary>
	/// Left out of the post, it holds the enum's zero value, so only CaptureModeOverride tells a
	/// chosen value from a default.
	/// </summary>
	public ClientSettingsScreenCaptureMode CaptureMode { get; set; }

	public bool CaptureModeOverride { get; set; }

	public bool CheckForNewVersion { get; set; }

	public bool CheckForNewVersionOverride { get; set; }

	public bool DailyBackup { get; set; }

	/// <summary>
	/// A nullable int, unlike FirstDayOfWeek below, so null means no day was posted; it has no
	/// Override flag.
	/// </summary>
	public int? DayOfWeek { get; set; }

	/// <summary>
	/// Kept as text, not a TimeSpan, so binding accepts any string here.
	/// </summary>
	public string? DayStartShift { get; set; }

	public bool DayStartShiftOverride { get; set; }

	public string? DaySummaryTimeSpanFormat { get; set; }

	public bool DaySummaryTimeSpanFormatOverride { get; set; }

	public bool DefaultBillable { get; set; }

	public bool DefaultBillableOverride { get; set; }

	public bool DoNotObserveApplicationChange { get; set; }

	public bool DoNotObserveApplicationChangeOverride { get; set; }

	public string? DocumentTracking { get; set; }

	public bool DocumentTrackingOverride { get; set; }

	public string? DocumentsList { get; set; }

	public bool EnableBackup { get; set; }

	public bool EnableBackupOverride { get; set; }

	public bool EnableScreenshots { get; set; }

	public bool EnableScreenshotsOverride { get; set; }

	public string? ExportDateTimeFormat { get; set; }

	public bool ExportDateTimeFormatOverride { get; set; }

	public string? FileName { get; set; }

	public bool FileNameOverride { get; set; }

	public int FirstDayOfWeek { get; set; }

	public bool FirstDayOfWeekOverride { get; set; }

	public string? Folder { get; set; }

	public bool FolderOverride { get; set; }

	public ClientSettingsScreenshotsImageFormat Format { get; set; }

	public bool FormatOverride { get; set; }

	public int Interval { get; set; }

	public bool IntervalOverride { get; set; }

	/// <summary>
	/// KeepCount, KeepCountAll and KeepCountOverride are three separate values, each held as
	/// posted.
	/// </summary>
	public int KeepCount { get; set; }

	public bool KeepCountAll { get; set; }

	public bool KeepCountOverride { get; set; }

	public int KeepDays { get; set; }

	public bool KeepDaysOverride { get; set; }

	public bool KeepUiRunningWhenClosed { get; set; }

	public bool KeepUiRunningWhenClosedOverride { get; set; }

	public bool LockOnClose { get; set; }

	public bool LockOnCloseOverride { get; set; }

	public bool LoginRequired { get; set; }

	public bool LoginRequiredOverride { get; set; }

	public int MaxEnvironmentDirSize { get; set; }

	public bool MaxEnvironmentDirSizeOverride { get; set; }

	public int MinActivityDuration { get; set; }

	public bool MinActivityDurationOverride { get; set; }

	/// <summary>
	/// The get view model leaves passwords out, so the page cannot show this value back;
	/// UpdatePassword, further down, is a separate flag posted with it, as
	/// UpdateProxyAuthenticationPassword is with the proxy password.
	/// </summary>
	public string? Password { get; set; }

	public bool PasswordOverride { get; set; }

	public bool ProcessMonitorEnabled { get; set; }

	public bool ProcessMonitorEnabledOverride { get; set; }

	/// <summary>
	/// No ProxyAuthenticationEnableOverride exists; the one proxy flag is
	/// ProxyAuthenticationOverride, and neither the proxy username nor the proxy password has a
	/// flag.
	/// </summary>
	public bool ProxyAuthenticationEnable { get; set; }

	public bool ProxyAuthenticationOverride { get; set; }

	public string? ProxyAuthenticationPassword { get; set; }

	public string? ProxyAuthenticationUsername { get; set; }

	/// <summary>
	/// None of the Publish values has an Override flag, PublishInterval included.
	/// </summary>
	public bool PublishApplicationsTimeline { get; set; }

	public bool PublishAutoTagTimeline { get; set; }

	public bool PublishComputerUsageTimeline { get; set; }

	public bool PublishDocumentsTimeline { get; set; }

	/// <summary>
	/// Text, unlike the int Interval, so any string binds here.
	/// </summary>
	public string? PublishInterval { get; set; }

	public bool PublishLocations { get; set; }

	public bool PublishPhoneCalls { get; set; }

	public bool PublishScreenshots { get; set; }

	public bool PublishTagTimeline { get; set; }

	public int Quality { get; set; }

	public bool QualityOverride { get; set; }

	public int RecentTagsCount { get; set; }

	public bool RecentTagsCountOverride { get; set; }

	public bool RememberZoomRange { get; set; }

	public bool RememberZoomRangeOverride { get; set; }

	public int ReminderInterval { get; set; }

	public bool ReminderIntervalOverride { get; set; }

	public bool ReportsDatabaseFeatureEnabled { get; set; }

	public int ResolutionScale { get; set; }

	public bool ResolutionScaleOverride { get; set; }

	public string? ScreenshotList { get; set; }

	public string? ScreenshotsDir { get; set; }

	public bool ScreenshotsDirOverride { get; set; }

	public bool ScreenshotsFeatureEnabled { get; set; }

	public string? ScreenshotsTracking { get; set; }

	public bool ScreenshotsTrackingOverride { get; set; }

	public bool ShowAwayView { get; set; }

	public bool ShowAwayViewAlwaysAfterUnlock { get; set; }

	public bool ShowAwayViewAlwaysAfterUnlockOverride { get; set; }

	public bool ShowAwayViewIfStopwatchIsRunning { get; set; }

	public bool ShowAwayViewIfStopwatchIsRunningOverride { get; set; }

	public bool ShowAwayViewOverride { get; set; }

	public bool ShowNotesOnRecentTags { get; set; }

	public bool ShowNotesOnSummary { get; set; }

	public bool ShowNotesOnSummaryOverride { get; set; }

	public bool ShowOvernightInactivity { get; set; }

	public bool ShowOvernightInactivityOverride { get; set; }

	public bool ShowTrayIcon { get; set; }

	public bool ShowTrayIconOverride { get; set; }

	public int SnapPeriod { get; set; }

	public bool SnapPeriodOverride { get; set; }

	public bool StartWhenWindowsStarts { get; set; }

	public bool StartWhenWindowsStartsOverride { get; set; }

	public string? StatisticsTimeSpanFormat { get; set; }

	public bool StatisticsTimeSpanFormatOverride { get; set; }

	public bool StopStopwatchOnAppExit { get; set; }

	public bool StopStopwatchOnAppExitOverride { get; set; }

	/// <summary>
	/// Left out of the post, it takes the enum's zero value; TagConflictStrategyOverride is its
	/// flag.
	/// </summary>
	public TagConflictStrategy TagConflictStrategy { get; set; }

	public bool TagConflictStrategyOverride { get; set; }

	public string? TimeOfDay { get; set; }

	public string? TimeOfWeek { get; set; }

	public string? TitleTracking { get; set; }

	public bool TitleTrackingOverride { get; set; }

	public string? TitlesList { get; set; }

	public string? TooltipDisplay { get; set; }

	public bool TooltipDisplayOverride { get; set; }

	public bool TrackAwayWithIdleTime { get; set; }

	public bool TrackAwayWithIdleTimeOverride { get; set; }

	public bool TrackFavicons { get; set; }

	public bool TrackFaviconsOverride { get; set; }

	public bool TrackOnClose { get; set; }

	public bool TrackOnCloseOverride { get; set; }

	public bool TrackPrivateBrowsing { get; set; }

	public bool TrackPrivateBrowsingOverride { get; set; }

	public bool TrackWindowTitles { get; set; }

	public bool TrackWindowTitlesOverride { get; set; }

	/// <summary>
	/// TrackingScheduleFrom, TrackingScheduleTo and TrackingScheduleWeekdays have no flags of their
	/// own; the only schedule flag is TrackingScheduleOverride.
	/// </summary>
	public string? TrackingScheduleFrom { get; set; }

	public bool TrackingScheduleOverride { get; set; }

	public string? TrackingScheduleTo { get; set; }

	/// <summary>
	/// Null when no weekdays are posted, which differs from an empty array; this type does not
	/// check the strings.
	/// </summary>
	public string[]? TrackingScheduleWeekdays { get; set; }

	public bool TreatSoundAsActive { get; set; }

	public bool UpdatePassword { get; set; }

	public bool UpdateProxyAuthenticationPassword { get; set; }

	/// <summary>
	/// Like UserCanChangePublishSettings below, this permission has no Override flag.
	/// </summary>
	public bool UserCanChangePublishScreenshotsSetting { get; set; }

	public bool UserCanChangePublishSettings { get; set; }

	public string? WebSiteTracking { get; set; }

	public string? WebSitesList { get; set; }

	public bool WebsiteTrackingOverride { get; set; }
}

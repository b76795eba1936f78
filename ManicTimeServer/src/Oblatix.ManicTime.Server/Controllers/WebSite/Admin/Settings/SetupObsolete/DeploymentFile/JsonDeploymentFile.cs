/*
 * Models the JSON deployment file as nested sections and converts it into a ManicTimeSettings
 * object. The constructor pre-creates every section except Paths and Server. The converter reads
 * most sections directly and guards those two, plus Database, with null-conditional access.
 * Optional scalar values are copied only when present or non-empty. User settings, the upgrade
 * check and the server list are always produced.
 */
using Oblatix.ManicTime.Shared.UserSettings.Dto;
using Oblatix.ManicTime.Shared.UserSettings.Dto.Common;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.SetupObsolete.DeploymentFile;

public class JsonDeploymentFile
{
    public JsonDeploymentFile()
    {
        Licensing = new LicensingSettings();
        Database = new DatabaseSettings();
        AutomaticVersionCheck = new AutomaticVersionCheckSettings();
        General = new GeneralSettings();
        Screenshots = new ScreenshotsSettings();
        PrivacyAndNotifications = new PrivacyAndNotificationsSettings();
        Tracking = new TrackingSettings();
    }

    public LicensingSettings Licensing { get; set; }

    /// <summary>
    /// Not created by the constructor, so it is null unless the JSON supplies it.
    /// </summary>
    public PathsSettings Paths { get; set; }

    public AutomaticVersionCheckSettings AutomaticVersionCheck { get; set; }

    public GeneralSettings General { get; set; }

    public ScreenshotsSettings Screenshots { get; set; }

    public PrivacyAndNotificationsSettings PrivacyAndNotifications { get; set; }

    public TrackingSettings Tracking { get; set; }

    public DatabaseSettings Database { get; set; }
    public SettingsServer Server { get; set; }

    public static ManicTimeSettings CreateManicTimeSettingsFromJson(JsonDeploymentFile jsonSettings)
    {
        var result = new ManicTimeSettings();
        if (!string.IsNullOrEmpty(jsonSettings.Paths?.DataDir))
            result.DataDirectory = new ManicTimeSettingsDataDirectory {Path = jsonSettings.Paths.DataDir};

        // GetValueOrDefault(true) makes a missing value mean show: null or true leaves TrayIcon
        // unset, and only an explicit false writes Show = false.
        if (!jsonSettings.PrivacyAndNotifications.ShowTrayIcon.GetValueOrDefault(true))
            result.TrayIcon = new ManicTimeSettingsTrayIcon {Show = false};

        if (!string.IsNullOrEmpty(jsonSettings.Database?.Password))
            result.Password = new ManicTimeSettingsValue {Value = jsonSettings.Database.Password};

        // PublishInterval is copied only when Server exists and its SyncInterval is non-null.
        if (jsonSettings.Server?.SyncInterval != null)
            result.TimelinePublisher = new ManicTimeSettingsTimelinePublisher
                                       {
                                           PublishInterval = jsonSettings.Server?.SyncInterval
                                       };

        // Nullable values are copied through as they are, so an absent JSON value stays null in
        // the DTO rather than getting a default here.
        result.UserSettings = new UserSettingsDto
                              {
                                  AllowEdit               = jsonSettings.General.AllowEdit,
                                  AllowOffTheRecord       = jsonSettings.Tracking.AllowOffTheRecord,
                                  AwayWhenInactiveFor     = jsonSettings.Tracking.AwayWhenInactiveFor,
                                  ComingFromAwayNotification
                                                          = jsonSettings.PrivacyAndNotifications
                                                                        .ComingFromAwayNotification,
                                  EnableScreenshots       = jsonSettings.Screenshots.EnableScreenshots,
                                  TrackPrivateBrowsing    = jsonSettings.Tracking.TrackPrivateBrowsing,
                                  TrackingLists           = jsonSettings.Tracking.TrackingLists,
                                  TrackingSchedule        = LegacyTrackingScheduleDto
                                                            .ToLegacyTrackingSchedule(jsonSettings.Tracking.Schedule)
                              };

        if (!string.IsNullOrEmpty(jsonSettings.Licensing.License))
            result.License = new ManicTimeSettingsValue {Value = jsonSettings.Licensing.License};

        // Always set, even when Enabled is null, in which case Check is null.
        result.Upgrade = new ManicTimeSettingsUpgrade {Check = jsonSettings.AutomaticVersionCheck.Enabled};

        // Always a one-element array; jsonSettings.Server is passed even when it is null.
        result.Servers = new[]
        {
            SettingsServer.CreateManicTimeSettingsServerFromJsonServer(jsonSettings.Server)
        };

        return result;
    }
}

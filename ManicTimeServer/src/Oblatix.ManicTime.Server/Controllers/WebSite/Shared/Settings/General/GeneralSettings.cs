/*
 * Builds a flat snapshot of display, work-time, export, theme and account settings for the web UI.
 * The constructor reads the global app settings once into a snapshot, combines it with three
 * timeline flags and the user supplied by the caller, and copies the results into properties. Some
 * values are derived here rather than left to the client: the presence window in seconds, boolean
 * forms of format enums, a nullable theme flag and fallback day view settings.
 */
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DataExport;
using Oblatix.ManicTime.Shared.DayStartShifting;
using Oblatix.ManicTime.Shared.Display;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Screenshots.Settings;
using Oblatix.ManicTime.Shared.UserSettings.Dto.Common;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Shared.Settings.General
{
    /// <summary>
    /// Values are fixed in the constructor; only Language, CsvDelimiter, ExportDateFormat,
    /// DarkTheme, NoDataModalClosed and DayViewSettings also expose setters.
    /// </summary>
    public class GeneralSettings
    {
        public GeneralSettings(GlobalAppSettings globalAppSettings, bool isOwnTrackerConnected,
            bool isOwnTagsTimeline, bool isAnyDataToShow,  ServerUser user,
            IMultitenancySettings multitenancySettings
            )
        {
            // Every later read in the constructor goes through this one snapshot rather than the
            // live settings object.
            var appSettings = globalAppSettings.GetSnapshot();
            // SingleOrDefault gives null when the user has no entry and throws when two entries
            // share this owner id.
            var customWorkTime = appSettings.GetWorkTimeCustomWorkTime().SingleOrDefault(a => a.OwnerId == user.UserId);
            var requiredPresence = appSettings.GetWorkTimeRequiredPresence();
            var expectedWorkHours = appSettings.GetWorkTimeExpectedWorkHours();

            var shiftDayStart = appSettings.GetDayStartShift(); 
            ShiftDayStart = shiftDayStart;
            
            FirstDayOfWeek = appSettings.GetGeneralFirstDayOfWeek();
            // True only for the 24-hour format; any other display hour format gives false.
            HourFormat24 = appSettings.GetDisplayHourFormat() == DisplayHourFormat.Hour24;
            
            DecimalSeparator = appSettings.GetDisplayDecimalSeparator();
            DateFormat = appSettings.GetDisplayDateFormat(); 
            
            // True only when statistics use decimal hours; every other time span format gives
            // false.
            UseDecimalHourFormat = appSettings.GetDisplayStatisticsTimeSpanFormat() == TimeSpanFormat.HoursDecimal;

            ExpectedUserWorkHoursEnabled = expectedWorkHours.Enabled;
            ExpectedUserWorkHours = expectedWorkHours.Hours;
            RequiredPresenceEnabled = requiredPresence.Enabled;
            RequiredPresenceFrom = requiredPresence.StartTimeOfDay;
            RequiredPresenceTo = requiredPresence.EndTimeOfDay;
            // Start and end bounds use different conversion helpers, and both take the day start
            // shift read above, so the seconds values depend on that shift as well as on the times
            // of day.
            RequiredPresenceFromInSeconds = RequiredPresenceFrom.StartTimeSpanToSecondsWithDayStartShift(shiftDayStart);
            RequiredPresenceToInSeconds = RequiredPresenceTo.EndTimeSpanToSecondsWithDayStartShift(shiftDayStart);
            CustomCategoriesEnabled = appSettings.GetGeneralCustomCategoriesEnabled();
            
            IsOwnTrackerConnected = isOwnTrackerConnected;
            IsOwnTagsTimeline = isOwnTagsTimeline;
            IsAnyDataToShow = isAnyDataToShow;
            NoDataModalClosed = appSettings.GetNoDataModalClosed();
            MultitenancyEnabled = multitenancySettings.Enabled;

            Screenshots = new GeneralScreenshotsSettings(appSettings.GetScreenshotsSettings().Enabled);
            
            IsDemoMode = appSettings.DemoEnabled();
            AuthenticationType = appSettings.AuthenticationType();
            
            Username = user.Username;
            
            // True only when the global client settings have a Licensing section with a non-null
            // License; a missing Licensing section yields false through the null-conditional.
            IsLicense = appSettings.GetClientSettings().DeserializeGlobal().Licensing?.License != null;
            
            Language = appSettings.GetDisplayLanguage();
            CsvDelimiter = appSettings.GetExportCsvDelimiter();
            var exportFormat = appSettings.GetExportDateTimeFormat();
            // The export date-time format is sent as its ToString text.
            ExportDateFormat = exportFormat.ToString();
            // Null when no theme is saved, so the client can tell an unset theme from an explicit
            // Default; otherwise true only for Themes.Dark.
            DarkTheme = appSettings.GetTheme().HasValue ? appSettings.GetTheme() == Themes.Dark : default(bool?);
            // With no saved day view settings, the fallback is untagged timeline selection with
            // one-minute snapping.
            DayViewSettings = appSettings.GetDayViewSettings() != null ? appSettings.GetDayViewSettings() : new DayViewSettings
            {
                TimelineSelectionType = TimelineSelectionType.Untagged,
                TimeSnapInMinutes = 1,
            };
        }
        
        public Oblatix.ManicTime.Shared.Time.DayStartShift ShiftDayStart { get; }
        public DayOfWeek FirstDayOfWeek { get; }
        public bool HourFormat24 { get; } 
        public string DecimalSeparator { get; }
        public string DateFormat { get; }
        public string? Language { get; set; } 
        public string CsvDelimiter { get; set; }
        public string ExportDateFormat { get; set; }
        
        public bool UseDecimalHourFormat { get; }

        public bool ExpectedUserWorkHoursEnabled { get; }
        public double ExpectedUserWorkHours { get; }
        public bool RequiredPresenceEnabled { get; }
        public TimeSpan RequiredPresenceFrom { get; }
        public TimeSpan RequiredPresenceTo { get; }
        
        public int RequiredPresenceFromInSeconds  { get; }
        public int RequiredPresenceToInSeconds { get; }
        public bool CustomCategoriesEnabled { get; }

        public GeneralScreenshotsSettings Screenshots { get; }
        
        public bool IsOwnTrackerConnected { get; }
        public bool IsOwnTagsTimeline { get; }
        public bool IsAnyDataToShow { get; }
        public bool? DarkTheme { get; set; }
        
        public bool NoDataModalClosed { get; set; }

        public bool MultitenancyEnabled { get; }
        public bool IsDemoMode { get; }
        public string? AuthenticationType { get; }
        /// <summary>
        /// Both change URLs are always null in this type.
        /// </summary>
        public string? ChangeEmailUrl => null;
        public string? ChangePasswordUrl => null;
        
        public DayViewSettings DayViewSettings { get; set; }
        public string Username { get; }
        public bool IsLicense { get; }
    }
}

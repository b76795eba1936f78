/*
 * Defines the server-wide settings object with culture-based defaults and deep copying, together
 * with per-owner work-time overrides, their DTO, and a change notification that carries a settings
 * instance.
 */
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Time;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Oblatix.ManicTime.Server.Settings
{
	/// <summary>
	/// Overrides of required presence and expected hours for one owner; a null part means no
	/// override.
	/// </summary>
	public class CustomWorkTimeSettings
	{
		public int OwnerId { get; set; }
		public NullableRequiredPresenceSettings RequiredPresence { get; set; }
		public NullableExpectedWorkHoursSettings ExpectedWorkHours { get; set; }

		public CustomWorkTimeSettings()
		{
			RequiredPresence = null;
			ExpectedWorkHours = null;
		}

		public CustomWorkTimeSettings(CustomWorkTimeSettings orig)
		{
			OwnerId = orig.OwnerId;
			RequiredPresence = orig.RequiredPresence;
			ExpectedWorkHours = orig.ExpectedWorkHours;
		}
	}

	/// <summary>
	/// Flat editing form of a work-time override, in which each part has a type selector next to
	/// its values.
	/// </summary>
	public class CustomWorkTimeSettingsDto
	{
		public int OwnerId { get; set; }
		public CustomWorkTimeSettingsOwnerType OwnerType { get; set; }

		public CustomWorkTimeSettingsType ExpectedUserWorkHoursType { get; set; }
		public double? ExpectedUserWorkHours { get; set; }

		public CustomWorkTimeSettingsType RequiredPresenceType { get; set; }
		public TimeSpan? RequiredPresenceFrom { get; set; }
		public TimeSpan? RequiredPresenceTo { get; set; }
	}

	/// <summary>
	/// Groups the general, work-time, mailing, screenshot and password settings of the server.
	/// </summary>
	public class ServerSettings
	{
		public DateTime? MigratedUtcDate { get; set; }
		public string ServerUrl { get; set; }
		public bool SendErrorReports { get; set; }
		public DayStartShift ShiftDayStart { get; set; }
		public DayOfWeek FirstDayOfWeek { get; set; }
		public bool HourFormat24 { get; set; }
		public string DecimalSeparator { get; set; }
		/// <summary>
		/// Not set by the constructor, so it stays null until assigned.
		/// </summary>
		public string DateFormat { get; set; }

		public bool UseDecimalHourFormat { get; set; }

		public bool ExpectedUserWorkHoursEnabled { get; set; }
		public double ExpectedUserWorkHours { get; set; }

		public bool RequiredPresenceEnabled { get; set; }
		public TimeSpan RequiredPresenceFrom { get; set; }
		public TimeSpan RequiredPresenceTo { get; set; }

		/// <summary>
		/// These seconds values pass through the day-start shift helper before being rounded to
		/// whole seconds. ExpectedUserWorkHoursInSeconds has no shift, so 8 hours gives 28800.
		/// </summary>
		public int RequiredPresenceFromInSeconds => Convert.ToInt32(TimeShiftHelper.AsShiftedStartTime(RequiredPresenceFrom, ShiftDayStart).TotalSeconds);
		public int RequiredPresenceToInSeconds => Convert.ToInt32(TimeShiftHelper.AsShiftedEndTime(RequiredPresenceTo, ShiftDayStart).TotalSeconds);
		public int ExpectedUserWorkHoursInSeconds => Convert.ToInt32(TimeSpan.FromHours(ExpectedUserWorkHours).TotalSeconds);
		
		public TimeSpan MinRepublishTime { get; set; }
		public int DefaultRoleId { get; set; }
		public ServerMailingSettings MailingSettings { get; set; }
		public ServerActiveTimeSettings ActiveTimeSettings { get; set; }
		public List<CustomWorkTimeSettings> CustomWorkTimeSettings { get; set; }

		public string Setup { get; set; }

		public bool CustomCategoriesEnabled { get; set; }
		public int MinPasswordLength { get; set; }
		public int MinPasswordCharacterGroups { get; set; }
		public ServerScreenshotsSettings Screenshots { get; set; }

		public ServerSettings()
		{
			SendErrorReports = true;
			ShiftDayStart = DayStartShift.Zero;
			FirstDayOfWeek = DayOfWeek.Monday;
			// True when the culture's short time pattern uses the 24-hour "H" specifier, as in
			// "HH:mm", and false for "h:mm tt".
			HourFormat24 = CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern.Contains("H");
			DecimalSeparator = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;

			UseDecimalHourFormat = true;

			ExpectedUserWorkHoursEnabled = true;
			ExpectedUserWorkHours = 8;

			RequiredPresenceEnabled = true;
			RequiredPresenceFrom = new TimeSpan(9, 30, 0);
			RequiredPresenceTo = new TimeSpan(15, 30, 0);

			MinRepublishTime = TimeSpan.FromHours(12);
			DefaultRoleId = Security.ServerRoles.ServerRole.RegularUser.ServerRoleId;
			MailingSettings = new ServerMailingSettings();
			ActiveTimeSettings = new ServerActiveTimeSettings();
			CustomWorkTimeSettings = new List<CustomWorkTimeSettings>();
			
			Setup = null;

			CustomCategoriesEnabled = false;
			MinPasswordLength = 8;
			MinPasswordCharacterGroups = 2;
			Screenshots = new ServerScreenshotsSettings();
		}

		/// <summary>
		/// Nested mailing, active-time and screenshot settings are copied through their own copy
		/// constructors, so each of them must be non-null in orig.
		/// </summary>
		public ServerSettings(ServerSettings orig)
		{
			MigratedUtcDate = orig.MigratedUtcDate;
			ServerUrl = orig.ServerUrl;
			SendErrorReports = orig.SendErrorReports;
			ShiftDayStart = orig.ShiftDayStart;
			FirstDayOfWeek = orig.FirstDayOfWeek;
			HourFormat24 = orig.HourFormat24;
			DateFormat = orig.DateFormat;
			DecimalSeparator = orig.DecimalSeparator;
			UseDecimalHourFormat = orig.UseDecimalHourFormat;

			ExpectedUserWorkHoursEnabled = orig.ExpectedUserWorkHoursEnabled;
			ExpectedUserWorkHours = orig.ExpectedUserWorkHours;

			RequiredPresenceEnabled = orig.RequiredPresenceEnabled;
			RequiredPresenceFrom = orig.RequiredPresenceFrom;
			RequiredPresenceTo = orig.RequiredPresenceTo;

			MinRepublishTime = orig.MinRepublishTime;
			DefaultRoleId = orig.DefaultRoleId;
			MailingSettings = new ServerMailingSettings(orig.MailingSettings);
			ActiveTimeSettings = new ServerActiveTimeSettings(orig.ActiveTimeSettings);
			// A null list in orig stays null instead of throwing.
			CustomWorkTimeSettings = orig.CustomWorkTimeSettings?.Select(a => new CustomWorkTimeSettings(a)).ToList();

			Setup = orig.Setup;

			CustomCategoriesEnabled = orig.CustomCategoriesEnabled;
			MinPasswordLength = orig.MinPasswordLength;
			MinPasswordCharacterGroups = orig.MinPasswordCharacterGroups;
			Screenshots = new ServerScreenshotsSettings(orig.Screenshots);
		}
	}

	/// <summary>
	/// Carries the settings instance that is current after a change.
	/// </summary>
	public class ServerSettingsChanged
	{
		public ServerSettings ServerSettings { get; }

		public ServerSettingsChanged(ServerSettings serverSettings)
		{
			ServerSettings = serverSettings;
		}
	}
}

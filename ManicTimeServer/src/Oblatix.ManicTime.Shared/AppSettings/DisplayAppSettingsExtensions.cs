/*
 * Reads and writes the "display.*" settings: getters take a snapshot and setters an updater.
 * Getters that read a nullable type fall back to a culture- or code-chosen value when no layer
 * stores the key; the rest return whatever Get yields for a missing key, which is null for
 * strings. Two setters take a bool and store the matching enum value, so the stored form is always
 * the enum.
 */
using System.Globalization;
using Oblatix.ManicTime.Shared.Display;
using Oblatix.ManicTime.Shared.UserSettings.Dto.Common;

namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>The "display" settings: how dates, times, numbers and durations are shown, the language and the theme.</summary>
public static class DisplayAppSettingsExtensions
{
	private const string DateFormatKey = "display.dateFormat";
	private const string DecimalSeparatorKey = "display.decimalSeparator";
	private const string HourFormatKey = "display.hourFormat";
	private const string StatisticsTimeSpanFormatKey = "display.statisticsTimeSpanFormat";
	private const string LanguageKey = "display.language";
	private const string ThemeKey = "display.theme";

	/// <summary>
	/// Returns null if no layer sets the key.
	/// </summary>
	public static string GetDisplayDateFormat(this IGlobalAppSettingsSnapshot snapshot) =>
		snapshot.Get<string>(DateFormatKey);

	public static void SetDisplayDateFormat(this IGlobalAppSettingsUpdater updater, string value) =>
		updater.Update(DateFormatKey, value);

	public static string GetDisplayDecimalSeparator(this IGlobalAppSettingsSnapshot snapshot) =>
		snapshot.Get<string>(DecimalSeparatorKey);

	public static void SetDisplayDecimalSeparator(this IGlobalAppSettingsUpdater updater, string value) =>
		updater.Update(DecimalSeparatorKey, value);

	/// <summary>The saved hour format, or 24 hours when the culture's short time pattern uses "H".</summary>
	public static DisplayHourFormat GetDisplayHourFormat(this IGlobalAppSettingsSnapshot snapshot) =>
		snapshot.Get<DisplayHourFormat?>(HourFormatKey)
		?? (CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern.Contains('H') ? DisplayHourFormat.Hour24 : DisplayHourFormat.Hour12);

	/// <summary>
	/// true is stored as Hour24, false as Hour12.
	/// </summary>
	public static void SetDisplayHourFormat(this IGlobalAppSettingsUpdater updater, bool hourFormat24) =>
		updater.Update(HourFormatKey, hourFormat24 ? DisplayHourFormat.Hour24 : DisplayHourFormat.Hour12);

	/// <summary>The saved duration format, decimal hours when none is saved.</summary>
	public static TimeSpanFormat GetDisplayStatisticsTimeSpanFormat(this IGlobalAppSettingsSnapshot snapshot) =>
		snapshot.Get<TimeSpanFormat?>(StatisticsTimeSpanFormatKey) ?? TimeSpanFormat.HoursDecimal;

	/// <summary>
	/// true is stored as HoursDecimal, false as HoursMinutesSeconds.
	/// </summary>
	public static void SetDisplayStatisticsTimeSpanFormat(this IGlobalAppSettingsUpdater updater, bool useDecimalHourFormat) =>
		updater.Update(StatisticsTimeSpanFormatKey, useDecimalHourFormat ? TimeSpanFormat.HoursDecimal : TimeSpanFormat.HoursMinutesSeconds);

	public static string? GetDisplayLanguage(this IGlobalAppSettingsSnapshot snapshot) =>
		snapshot.Get<string?>(LanguageKey);

	public static void SetDisplayLanguage(this IGlobalAppSettingsUpdater updater, string value) =>
		updater.Update(LanguageKey, value);

	/// <summary>
	/// Null when unset; the caller picks the theme then.
	/// </summary>
	public static Themes? GetTheme(this IGlobalAppSettingsSnapshot snapshot) =>
		snapshot.Get<Themes?>(ThemeKey);

	public static void SetTheme(this IGlobalAppSettingsUpdater updater, Themes value) =>
		updater.Update(ThemeKey, value);
}

namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>The "general" settings.</summary>
public static class GeneralAppSettingsExtensions
{
	/// <summary>
	/// When unset, weeks start on Monday whatever the culture.
	/// </summary>
	private const string FirstDayOfWeekKey = "general.firstDayOfWeek";
	private const string CustomCategoriesEnabledKey = "general.customCategoriesEnabled";
	private const string NoDataModalClosedKey = "general.noDataModalClosed";
	/// <summary>
	/// TimeSpan.Zero when unset, so republishing is then never held back by age.
	/// </summary>
	private const string MinRepublishTimeKey = "general.minRepublishTime";

	/// <summary>The saved first day of the week, Monday when none is saved.</summary>
	public static DayOfWeek GetGeneralFirstDayOfWeek(this IGlobalAppSettingsSnapshot snapshot) =>
		snapshot.Get<DayOfWeek?>(FirstDayOfWeekKey) ?? DayOfWeek.Monday;

	public static void SetGeneralFirstDayOfWeek(this IGlobalAppSettingsUpdater updater, DayOfWeek value) =>
		updater.Update(FirstDayOfWeekKey, value);

	/// <summary>
	/// False when unset.
	/// </summary>
	public static bool GetGeneralCustomCategoriesEnabled(this IGlobalAppSettingsSnapshot snapshot) =>
		snapshot.Get<bool>(CustomCategoriesEnabledKey);

	public static void SetGeneralCustomCategoriesEnabled(this IGlobalAppSettingsUpdater updater, bool value) =>
		updater.Update(CustomCategoriesEnabledKey, value);

	/// <summary>Whether the user closed the "no data yet" window of the web UI.</summary>
	public static bool GetNoDataModalClosed(this IGlobalAppSettingsSnapshot snapshot) =>
		snapshot.Get<bool>(NoDataModalClosedKey);

	/// <summary>
	/// Only ever sets true. This class offers no way back to false.
	/// </summary>
	public static void SetNoDataModalClosed(this IGlobalAppSettingsUpdater updater) =>
		updater.Update(NoDataModalClosedKey, true);

	/// <summary>How old a timeline must be before its owner may publish it anew.</summary>
	public static TimeSpan GetGeneralMinRepublishTime(this IGlobalAppSettingsSnapshot snapshot) =>
		snapshot.Get<TimeSpan>(MinRepublishTimeKey);
}

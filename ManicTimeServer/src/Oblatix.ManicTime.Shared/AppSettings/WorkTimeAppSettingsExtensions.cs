/*
 * Reads and writes the work time settings, each under its own key beneath "workTime", through a
 * snapshot or an updater. The getters for required presence, expected work hours, active time and
 * custom work times make a new default object or empty list when nothing is saved, so they never
 * return null. Only the work-free days country comes back nullable. Whether per-user work times
 * may be changed is read from "multitenancy.enabled".
 */
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Server.WorkFreeDays.Models;

namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>The "workTime" settings: required presence, expected work hours, active time, per-user work times and the holiday country.</summary>
public static class WorkTimeAppSettingsExtensions
{
	private const string RequiredPresenceKey = "workTime.requiredPresence";
	private const string ExpectedWorkHoursKey = "workTime.expectedWorkHours";
	private const string ActiveTimeKey = "workTime.activeTime";
	private const string CustomWorkTimeKey = "workTime.custom";
	private const string WorkFreeDaysApiCountryKey = "workTime.workFreeDaysApiCountry";

	/// <summary>
	/// The fallback is built fresh on each call, so changing it does not change the settings until
	/// it is passed to the setter.
	/// </summary>
	public static RequiredPresenceSettings GetWorkTimeRequiredPresence(this IGlobalAppSettingsSnapshot snapshot) =>
		snapshot.Get<RequiredPresenceSettings>(RequiredPresenceKey) ?? new RequiredPresenceSettings();

	public static void SetWorkTimeRequiredPresence(this IGlobalAppSettingsUpdater updater, RequiredPresenceSettings value) =>
		updater.Update(RequiredPresenceKey, value);

	public static ExpectedWorkHoursSettings GetWorkTimeExpectedWorkHours(this IGlobalAppSettingsSnapshot snapshot) =>
		snapshot.Get<ExpectedWorkHoursSettings>(ExpectedWorkHoursKey) ?? new ExpectedWorkHoursSettings();

	public static void SetWorkTimeExpectedWorkHours(this IGlobalAppSettingsUpdater updater, ExpectedWorkHoursSettings value) =>
		updater.Update(ExpectedWorkHoursKey, value);

	public static ServerActiveTimeSettings GetWorkTimeActiveTime(this IGlobalAppSettingsSnapshot snapshot) =>
		snapshot.Get<ServerActiveTimeSettings>(ActiveTimeKey) ?? new ServerActiveTimeSettings();

	public static void SetWorkTimeActiveTime(this IGlobalAppSettingsUpdater updater, ServerActiveTimeSettings value) =>
		updater.Update(ActiveTimeKey, value);

	/// <summary>The work times set for single users (<see cref="CustomWorkTimeSettings.OwnerId"/>); a new list on every call.</summary>
	public static List<CustomWorkTimeSettings> GetWorkTimeCustomWorkTime(this IGlobalAppSettingsSnapshot snapshot) =>
		snapshot.Get<List<CustomWorkTimeSettings>>(CustomWorkTimeKey) ?? new List<CustomWorkTimeSettings>();

	/// <summary>
	/// The whole list is stored under one key: to change one user's entry, read the list, edit it
	/// and write the full list back.
	/// </summary>
	public static void SetWorkTimeCustomWorkTime(this IGlobalAppSettingsUpdater updater, List<CustomWorkTimeSettings> value) =>
		updater.Update(CustomWorkTimeKey, value);

	/// <summary>Whether work times may be set per user: not where each tenant is its own server (multitenancy).</summary>
	public static bool CanUpdateWorkTimeCustomWorkTime(this IGlobalAppSettingsSnapshot snapshot) =>
		!snapshot.Get<bool>("multitenancy.enabled");

	/// <summary>
	/// Returns null when no country is saved; no default country is supplied.
	/// </summary>
	public static WorkFreeDaysCountry? GetWorkTimeWorkFreeDaysCountry(this IGlobalAppSettingsSnapshot snapshot) =>
		snapshot.Get<WorkFreeDaysCountry?>(WorkFreeDaysApiCountryKey);

	public static void SetWorkTimeWorkFreeDaysApiCountry(this IGlobalAppSettingsUpdater updater, WorkFreeDaysCountry? value) =>
		updater.Update(WorkFreeDaysApiCountryKey, value);
}

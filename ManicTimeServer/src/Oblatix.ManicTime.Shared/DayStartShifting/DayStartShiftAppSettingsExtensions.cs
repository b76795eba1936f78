/*
 * Reads and writes the day start shift in the global app settings under one key; a null read falls
 * back to DayStartShift.Zero.
 */
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Time;

namespace Oblatix.ManicTime.Shared.DayStartShifting;

public static class DayStartShiftAppSettingsExtensions
{
	private const string DayStartShiftKey = "display.dayStartShift";

	public static DayStartShift GetDayStartShift(this IGlobalAppSettingsSnapshot snapshot) =>
		snapshot.Get<DayStartShift?>(DayStartShiftKey) ?? DayStartShift.Zero;

	public static void SetDayStartShift(this IGlobalAppSettingsUpdater updater, DayStartShift value) =>
		updater.Update(DayStartShiftKey, value);
}

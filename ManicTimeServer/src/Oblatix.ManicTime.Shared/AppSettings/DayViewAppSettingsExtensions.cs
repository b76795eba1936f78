using Oblatix.ManicTime.Server.Controllers.WebSite.Shared.Settings.General;

namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>The "dayView" settings of a user.</summary>
public static class DayViewAppSettingsExtensions
{
	private const string DayViewKey = "dayView";

	/// <summary>The saved day view settings, null when none are saved.</summary>
	public static DayViewSettings? GetDayViewSettings(this IGlobalAppSettingsSnapshot snapshot) =>
		snapshot.Get<DayViewSettings?>(DayViewKey);

	/// <summary>
	/// Replaces "dayView" in the written scope only. Keys it lacks still come from the lower layers
	/// when read.
	/// </summary>
	public static void SetDayViewSettings(this IGlobalAppSettingsUpdater updater, DayViewSettings value) =>
		updater.Update(DayViewKey, value);
}

/*
 * Copies six display values into a plain object. All of them are read from the same settings
 * snapshot, so they match each other.
 */
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DayStartShifting;
using Oblatix.ManicTime.Shared.Display;
using Oblatix.ManicTime.Shared.Time;
using Oblatix.ManicTime.Shared.UserSettings.Dto.Common;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Shared;

/// <summary>The server's display settings a shared report's page (shown without signing in) formats its dates and hours with.</summary>
public class SharedReportSettings
{
	public DayOfWeek FirstDayOfWeek { get; set; }

	public DayStartShift DayStartShift { get; set; }

	/// <summary>
	/// The parameterless constructor leaves this null. Only CreateFromServerSettings fills it, with
	/// whatever the snapshot returns.
	/// </summary>
	public string DateFormat { get; set; }

	public DisplayHourFormat HourFormat { get; set; }

	public string DecimalSeparator { get; set; }

	public TimeSpanFormat TimeSpanFormat { get; set; }

	/// <summary>
	/// The object is a copy taken when this runs. Later changes to the server settings do not reach
	/// an object that already exists, so call this again with a newer snapshot to see them.
	/// </summary>
	public static SharedReportSettings CreateFromServerSettings(IGlobalAppSettingsSnapshot snapshot)
	{
		return new SharedReportSettings
		{
			FirstDayOfWeek = snapshot.GetGeneralFirstDayOfWeek(),
			DayStartShift = snapshot.GetDayStartShift(),
			DateFormat = snapshot.GetDisplayDateFormat(),
			HourFormat = snapshot.GetDisplayHourFormat(),
			DecimalSeparator = snapshot.GetDisplayDecimalSeparator(),
			TimeSpanFormat = snapshot.GetDisplayStatisticsTimeSpanFormat()
		};
	}
}

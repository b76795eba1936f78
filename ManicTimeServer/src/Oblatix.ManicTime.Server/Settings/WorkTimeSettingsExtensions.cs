/*
 * Converts work-time values to whole seconds, with start and end times first adjusted for the
 * day-start shift.
 */
using Oblatix.ManicTime.Shared.Time;
using System;

namespace Oblatix.ManicTime.Server.Settings;

public static class WorkTimeSettingsExtensions
{
	public static int StartTimeSpanToSecondsWithDayStartShift(this TimeSpan start, DayStartShift dayStartShift)
	{
		return Convert.ToInt32(TimeShiftHelper.AsShiftedStartTime(start, dayStartShift).TotalSeconds);
	}

	public static int EndTimeSpanToSecondsWithDayStartShift(this TimeSpan end, DayStartShift dayStartShift)
	{
		return Convert.ToInt32(TimeShiftHelper.AsShiftedEndTime(end, dayStartShift).TotalSeconds);
	}

	/// <summary>
	/// Convert.ToInt32 rounds to the nearest second. For example, 7.5 hours becomes 27000.
	/// </summary>
	public static int ExpectedWorkHoursToSeconds(this double workHours)
	{
		return Convert.ToInt32(TimeSpan.FromHours(workHours).TotalSeconds);
	}
}

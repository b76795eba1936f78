using Oblatix.ManicTime.Shared.Time;

namespace Oblatix.ManicTime.Shared.DayStartShifting;

/// <summary>The day a time belongs to when days start <see cref="DayStartShift"/> hours after midnight.</summary>
public static class DayStartShiftExtensions
{
	/// <summary>The (shifted) day something starting at <paramref name="startTime"/> falls on.</summary>
	public static DateOnly ShiftedStartDate(this DateTimeSeconds startTime, DayStartShift dayStartShift)
	{
		// With a 4-hour shift, something starting at 03:00 belongs to the previous day.
		return DateOnly.FromDateTime(startTime.Value - (TimeSpan)dayStartShift);
	}

	/// <summary>The (shifted) day something ending at <paramref name="endTime"/> falls on: an end at the start of a day is the day before's.</summary>
	public static DateOnly ShiftedEndDate(this DateTimeSeconds endTime, DayStartShift dayStartShift)
	{
		// Going back one tick makes an end at exactly 04:00, with a 4-hour shift, belong to the
		// day before.
		return DateOnly.FromDateTime(endTime.Value - (TimeSpan)dayStartShift - TimeSpan.FromTicks(1));
	}
}

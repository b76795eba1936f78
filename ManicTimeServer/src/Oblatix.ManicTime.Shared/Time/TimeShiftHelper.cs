namespace Oblatix.ManicTime.Shared.Time;

/// <summary>Places a time of day inside the day as shifted by <see cref="DayStartShift"/>: a shifted day runs from the shift to the shift plus 24 hours.</summary>
public static class TimeShiftHelper
{
	private static readonly TimeSpan Day = TimeSpan.FromDays(1);

	/// <summary>A start time within [shift, shift + 24h).</summary>
	public static TimeSpan AsShiftedStartTime(TimeSpan start, DayStartShift dayStartShift)
	{
		TimeSpan shift = dayStartShift;
		// The loops move by whole days. With a 6-hour shift, a start of 03:00 becomes 27:00, and a
		// start of 06:00 stays as it is.
		while (start < shift)
		{
			start += Day;
		}

		while (start >= shift + Day)
		{
			start -= Day;
		}

		return start;
	}

	/// <summary>An end time within (shift, shift + 24h].</summary>
	public static TimeSpan AsShiftedEndTime(TimeSpan end, DayStartShift dayStartShift)
	{
		TimeSpan shift = dayStartShift;
		// An end equal to the shift moves a day on: with a 6-hour shift, 06:00 becomes 30:00, the
		// end of the shifted day.
		while (end <= shift)
		{
			end += Day;
		}

		while (end > shift + Day)
		{
			end -= Day;
		}

		return end;
	}
}

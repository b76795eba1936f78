namespace Oblatix.ManicTime.Shared.Time;

/// <summary>Times of day as the time elapsed since the start of the (shifted) day, and back.</summary>
public static class DayStartShiftTimeExtensions
{
	/// <summary>The time of day the shifted day starts at.</summary>
	public static TimeOnlySeconds DayStartTime(this DayStartShift dayStartShift) => new(dayStartShift.Hours * TimeSpan.SecondsPerHour);

	/// <summary>The time from the day start to a start time: 0 when it is the day start.</summary>
	public static TimeSpanSeconds StartTimeToElapsedSinceDayStart(this TimeOnlySeconds startTime, DayStartShift dayStartShift) =>
		startTime - dayStartShift.DayStartTime();

	/// <summary>The time from the day start to an end time: the whole day when it is the (next) day start.</summary>
	public static TimeSpanSeconds EndTimeToElapsedSinceDayStart(this TimeOnlySeconds endTime, DayStartShift dayStartShift)
	{
		// The subtraction wraps over midnight into 0 to 86 399 seconds, so an end at the day start
		// gives 0.
		var elapsed = endTime - dayStartShift.DayStartTime();
		// An end at the day start closes the day, so it counts as the whole 86 400 seconds. With a
		// 6-hour shift, 06:00 gives 86 400 and 07:00 gives 3 600.
		return elapsed == TimeSpanSeconds.Zero ? new TimeSpanSeconds(TimeOnlySeconds.SecondsPerDay) : elapsed;
	}

	/// <summary>The start time that long after the day start.</summary>
	public static TimeOnlySeconds ElapsedSinceDayStartToStartTime(this TimeSpanSeconds elapsed, DayStartShift dayStartShift) =>
		new(dayStartShift.DayStartTime().SecondsSinceMidnight + elapsed.TotalSeconds);

	/// <summary>The end time that long after the day start.</summary>
	public static TimeOnlySeconds ElapsedSinceDayStartToEndTime(this TimeSpanSeconds elapsed, DayStartShift dayStartShift) =>
		new(dayStartShift.DayStartTime().SecondsSinceMidnight + elapsed.TotalSeconds);
}

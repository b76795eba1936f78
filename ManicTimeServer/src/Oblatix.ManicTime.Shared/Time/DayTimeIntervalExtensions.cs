namespace Oblatix.ManicTime.Shared.Time;

public static class DayTimeIntervalExtensions
{
	/// <summary>
	/// The intervals of one (shifted) day joined where they overlap or touch, in the order of the day that starts
	/// <paramref name="dayStartShift"/> hours after midnight.
	/// </summary>
	public static IEnumerable<DayTimeInterval> JoinUnorderedIntervals(this IEnumerable<DayTimeInterval> intervals, DayStartShift dayStartShift)
	{
		// A negative shift wraps to the evening before: -2 gives 22:00.
		var dayStart = new TimeOnlySeconds((long)((TimeSpan)dayStartShift).TotalSeconds);
		var joined = new List<(long Start, long End)>();
		foreach (var (start, end) in intervals
			.Select(a =>
			{
				// Offsets from the day start, so sorting by them follows the shifted day rather
				// than midnight.
				var start = (long)(a.Start - dayStart);
				// An end equal to the start spans the whole 86 400 seconds. Otherwise the end may
				// pass 86 400 when the interval runs over the next day start.
				return (Start: start, End: start + (a.End == a.Start ? TimeOnlySeconds.SecondsPerDay : (long)(a.End - a.Start)));
			})
			.OrderBy(a => a.Start))
		{
			// The intervals are sorted by start, so one that starts at or before the last joined
			// end overlaps or touches it.
			if (joined.Count > 0 && start <= joined[^1].End)
			{
				joined[^1] = (joined[^1].Start, Math.Max(end, joined[^1].End));
			}
			else
			{
				joined.Add((start, end));
			}
		}

		// The constructor wraps the offsets back into times of day, so a joined whole day comes
		// out with its end equal to its start.
		return joined.Select(a => new DayTimeInterval(
			new TimeOnlySeconds(dayStart.SecondsSinceMidnight + a.Start),
			new TimeOnlySeconds(dayStart.SecondsSinceMidnight + a.End)));
	}
}

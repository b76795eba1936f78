namespace Oblatix.ManicTime.Shared.Time;

public static class TimeSpanSecondsExtensions
{
	public static TimeSpanSeconds Sum<T>(this IEnumerable<T> items, Func<T, TimeSpanSeconds> selector) =>
		new(items.Sum(a => selector(a).TotalSeconds));

	/// <summary>The average (to the whole second) of the values that are not null; null when there is none.</summary>
	public static TimeSpanSeconds? Average<T>(this IEnumerable<T> items, Func<T, TimeSpanSeconds?> selector)
	{
		// Enumerable.Average over nullable longs skips nulls, and gives null when none remain, an
		// empty sequence included.
		var average = items.Average(a => selector(a)?.TotalSeconds);
		// Math.Round rounds halves to even here: 2.5 seconds becomes 2.
		return average is null ? null : new TimeSpanSeconds((long)Math.Round(average.Value));
	}
}

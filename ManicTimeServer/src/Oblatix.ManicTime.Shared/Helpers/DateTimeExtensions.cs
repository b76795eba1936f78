namespace Oblatix.ManicTime.Shared.Helpers;

public static class DateTimeExtensions
{
	public static DateTime GetMaxTime(this DateTime value, DateTime other) => value > other ? value : other;

	public static DateTime GetMinTime(this DateTime value, DateTime other) => value < other ? value : other;

	/// <summary>The days from this one's to <paramref name="to"/>'s, both included, on the days of the week given (every day when null).</summary>
	public static IEnumerable<DateTime> GetDatesBetween(this DateTime from, DateTime to, DayOfWeek[]? daysOfWeek)
	{
		// Times of day are dropped, so both end days count whole. Nothing comes back when to's day
		// is before from's.
		for (var date = from.Date; date <= to.Date; date = date.AddDays(1))
		{
			if (daysOfWeek == null || daysOfWeek.Contains(date.DayOfWeek))
			{
				yield return date;
			}
		}
	}

	/// <summary>The first day of the week the day is in.</summary>
	public static DateTime GetWeekFirstDate(this DateTime value, DayOfWeek firstDayOfWeek)
	{
		// Adding 7 keeps the remainder from going negative: a Sunday with Monday first gives (0 -
		// 1 + 7) % 7 = 6 days back.
		return value.Date.AddDays(-(((int)value.DayOfWeek - (int)firstDayOfWeek + 7) % 7));
	}

	public static DateTime GetMonthFirstDate(this DateTime value) => new(value.Year, value.Month, 1);

	/// <summary>
	/// Uses the offset's own clock time, not UTC.
	/// </summary>
	public static DateTime GetMonthFirstDate(this DateTimeOffset value) => value.DateTime.GetMonthFirstDate();

	public static DateTime GetYearFirstDate(this DateTime value) => new(value.Year, 1, 1);
}

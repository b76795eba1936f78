namespace Oblatix.ManicTime.Shared.Time;

public static class DateOnlyExtensions
{
	/// <summary>Every day from this one to <paramref name="toDate"/>, both included.</summary>
	public static IEnumerable<DateOnly> Through(this DateOnly fromDate, DateOnly toDate)
	{
		// A toDate before fromDate yields no days. Days are produced only while the result is
		// enumerated.
		for (var date = fromDate; date <= toDate; date = date.AddDays(1))
		{
			yield return date;
		}
	}

	/// <summary>Saturday or Sunday.</summary>
	public static bool IsWeekend(this DateOnly date) => date.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday;

	/// <summary>The last day of the day's month.</summary>
	public static DateOnly MonthEnd(this DateOnly date) => new(date.Year, date.Month, DateTime.DaysInMonth(date.Year, date.Month));
}

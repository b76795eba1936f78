namespace Oblatix.ManicTime.Shared.Helpers;

public static class SharedDateTimeHelper
{
	/// <summary>The day of the time.</summary>
	public static Date ToDate(DateTime dateTime)
	{
		return new Date(dateTime);
	}

	public static DateTime GetWeekFirstDate(DateTime date, DayOfWeek firstDayOfWeek) => date.GetWeekFirstDate(firstDayOfWeek);

	public static DateTime GetMonthFirstDate(DateTime date) => date.GetMonthFirstDate();

	public static DateTime GetYearFirstDate(DateTime date) => date.GetYearFirstDate();

	/// <summary>How much of the time from <paramref name="start"/> to <paramref name="end"/> falls on the day of <paramref name="date"/>.</summary>
	public static TimeSpan GetDateDuration(DateTime date, DateTime start, DateTime end)
	{
		var dayStart = date.Date;
		var dayEnd = dayStart.AddDays(1);
		var from = start > dayStart ? start : dayStart;
		var to = end < dayEnd ? end : dayEnd;
		// Zero when the span misses the day or ends before it starts. A span from 22:00 to 02:00
		// gives 2 hours to each of its two days.
		return to > from ? to - from : TimeSpan.Zero;
	}
}

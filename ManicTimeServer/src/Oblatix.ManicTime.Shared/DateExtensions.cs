using System.Globalization;

namespace Oblatix.ManicTime.Shared;

/// <summary>Days as <see cref="Date"/>.</summary>
public static class DateExtensions
{
	public static Date ToDate(this DateOnly date) => new(date);

	/// <summary>The day a "yyyy-MM-dd" text (or a date and time) names.</summary>
	public static Date ToDate(this string date)
	{
		// Tries exact yyyy-MM-dd first. Any other text is parsed as an invariant date and time and
		// the time is dropped. Text that cannot be parsed throws FormatException.
		return DateOnly.TryParseExact(date, Date.Format, CultureInfo.InvariantCulture, DateTimeStyles.None, out var value)
			? new Date(value)
			: new Date(DateTime.Parse(date, CultureInfo.InvariantCulture));
	}

	public static Date ToDate(this DateTime dateTime) => new(dateTime);

	/// <summary>The first day of the day's week.</summary>
	public static Date WeekStartDate(this Date date, DayOfWeek firstDayOfWeek) => new(Helpers.DateTimeExtensions.GetWeekFirstDate(date.StartDateTime(), firstDayOfWeek));

	/// <summary>The first day of the day's month.</summary>
	public static Date MonthStartDate(this Date date) => new(date.Year, date.Month, 1);

	/// <summary>Midnight at the start of the day.</summary>
	public static DateTime ToDateTime(this DateOnly date) => date.ToDateTime(TimeOnly.MinValue);
}

namespace Oblatix.ManicTime.Shared.Reporting;

/// <summary>
/// The times a report counts: each day from-to (shifted by the day start) that is one of the days of the week asked for,
/// whole or only its hours asked for (all when null).
/// </summary>
public class ReportTimeWindows
{
	private readonly TimeSpan _dayStartShift;
	private readonly Dictionary<Date, (DateTime Start, DateTime End)[]> _windowsByDay;

	public ReportTimeWindows(Date from, Date to, DayOfWeek[]? daysOfWeek, int[]? hoursOfDay, TimeSpan dayStartShift)
	{
		_dayStartShift = dayStartShift;
		// The days from through to, both included, checked by the DayOfWeek of each date.
		Days = from.Through(to).Where(a => daysOfWeek == null || daysOfWeek.Contains(a.DayOfWeek)).ToArray();
		FromTime = from.StartDateTime() + dayStartShift;
		ToTime = to.EndDateTime() + dayStartShift;
		_windowsByDay = Days.ToDictionary(a => a, a =>
		{
			var dayStart = a.StartDateTime() + dayStartShift;
			// Each hour h is the window from h to h + 1 hours after the shifted day start.
			// Duplicate hours are removed so an hour is not counted twice.
			return hoursOfDay == null
				? new[] { (dayStart, dayStart.AddDays(1)) }
				: hoursOfDay.Distinct().Select(b => (dayStart.AddHours(b), dayStart.AddHours(b + 1))).ToArray();
		});
	}

	/// <summary>The days counted.</summary>
	public Date[] Days { get; }

	public DateTime FromTime { get; }

	public DateTime ToTime { get; }

	/// <summary>The seconds of the time from <paramref name="start"/> to <paramref name="end"/> counted on each day, for the days it has some.</summary>
	public IEnumerable<(Date Day, long Seconds)> GetSeconds(DateTime start, DateTime end)
	{
		// The loop runs over every shifted day the time touches, so a span that crosses days is
		// split between them.
		for (var day = (start - _dayStartShift).ToDate(); day <= (end - _dayStartShift).ToDate(); day = day.AddDays(1))
		{
			if (!_windowsByDay.TryGetValue(day, out var windows))
			{
				continue;
			}

			// For each window the overlap is counted, and none counts as 0. For 09:30–10:15 and
			// the window 09:00–10:00 this gives 1800 s. The cast drops fractions of a second.
			var seconds = windows.Sum(a => Math.Max(0L, (long)((end < a.End ? end : a.End) - (start > a.Start ? start : a.Start)).TotalSeconds));
			if (seconds > 0)
			{
				yield return (day, seconds);
			}
		}
	}
}

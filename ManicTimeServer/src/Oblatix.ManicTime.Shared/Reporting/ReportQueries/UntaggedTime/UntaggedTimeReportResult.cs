using Oblatix.ManicTime.Shared.Intervals;
using Oblatix.ManicTime.Shared.Time;

namespace Oblatix.ManicTime.Shared.Reporting.ReportQueries.UntaggedTime;

/// <summary>The times a user was active at the computer that no tag covers, from the start of the first day asked for.</summary>
public record UntaggedTimeReportResult(DateTime FromDate, Interval<DateTime>[] UntaggedActiveIntervals)
{
	/// <summary>The untagged times cut at the starts of the (shifted) days, by day.</summary>
	public UntaggedDay[] GetUntaggedActiveIntervalsByDate(DayStartShift dayStartShift)
	{
		return UntaggedActiveIntervals
			.SelectMany(a =>
			{
				var parts = new List<(Date Date, Interval<int> Interval)>();
				var start = a.Start;
				while (start < a.End)
				{
					// A moment belongs to the day whose shifted start it follows. With a 4 h
					// shift, 02:00 belongs to the previous date.
					var date = new Date(start - (TimeSpan)dayStartShift);
					// Each piece ends at the next day's shifted start or at the interval's end,
					// whichever comes first.
					var dayEnd = date.AddDays(1).StartDateTime() + (TimeSpan)dayStartShift;
					var end = a.End < dayEnd ? a.End : dayEnd;
					var midnight = date.StartDateTime();
					// Seconds are counted from the date's midnight, not from the shifted start.
					// With a 4 h shift a whole day runs 14400 to 100800.
					parts.Add((date, Interval.Create((int)(start - midnight).TotalSeconds, (int)(end - midnight).TotalSeconds)));
					start = end;
				}

				return parts;
			})
			.GroupBy(a => a.Date)
			.Select(a => new UntaggedDay(a.Key, a.Select(b => b.Interval).ToArray()))
			.ToArray();
	}
}

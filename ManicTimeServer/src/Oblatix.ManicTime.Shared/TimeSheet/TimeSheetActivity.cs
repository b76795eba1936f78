using Oblatix.ManicTime.Shared.Time;

namespace Oblatix.ManicTime.Shared.TimeSheet;

/// <summary>A tagged activity as a timesheet counts it: its tag combination, times, notes, user, device and labels.</summary>
public class TimeSheetActivity
{
	public string DisplayName { get; set; } = "";

	public DateTimeOffset StartTime { get; set; }

	public DateTimeOffset EndTime { get; set; }

	public DayStartShift DayStartShift { get; set; }

	public string? Notes { get; set; }

	public string User { get; set; } = "";

	public string Source { get; set; } = "";

	public string[] Labels { get; set; } = Array.Empty<string>();

	/// <summary>The activity cut at the starts of (shifted) days, a part for each day it runs on.</summary>
	public IEnumerable<TimeSheetActivity> GetActivitySplitByDays(DayStartShift dayStartShift)
	{
		var start = StartTime;
		// An activity whose end is not after its start yields no parts.
		while (start < EndTime)
		{
			// When the start is before that day's shift (03:00 with a 6-hour shift), its day began
			// at 06:00 on the date before.
			var dayStart = start.Date.Add(dayStartShift);
			if (dayStart > start.DateTime)
			{
				dayStart = dayStart.AddDays(-1);
			}

			// The next day start keeps the offset of the part's start.
			var nextDayStart = new DateTimeOffset(dayStart.AddDays(1), start.Offset);
			var end = EndTime < nextDayStart ? EndTime : nextDayStart;
			// MemberwiseClone is shallow, so every part shares the same Labels array.
			var part = (TimeSheetActivity)MemberwiseClone();
			part.StartTime = start;
			part.EndTime = end;
			yield return part;
			start = end;
		}
	}
}

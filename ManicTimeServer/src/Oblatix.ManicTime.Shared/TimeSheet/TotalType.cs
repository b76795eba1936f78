namespace Oblatix.ManicTime.Shared.TimeSheet;

/// <summary>The periods a timesheet totals its rows by, one totals column a period.</summary>
public enum TotalType
{
	None = 0,
	Day = 1,
	Week = 2,
	Month = 3,
	Year = 4,

	// What a tag report totals (TagReportTotalBy) as a timesheet totals it: in one totals column.
	Count = None,
	Duration = None,
	PeaksVsIdlePercentage = None,
	Transition = None,
	AverageDurations = None
}

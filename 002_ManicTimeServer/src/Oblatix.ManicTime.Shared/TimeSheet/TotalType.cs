namespace Oblatix.ManicTime.Shared.TimeSheet;

/// <summary>The periods a timesheet totals its rows by, one totals column a period.</summary>
public enum TotalType
{
	None = 0,
	Day = 1,
	Week = 2,
	Month = 3,
	Year = 4
}

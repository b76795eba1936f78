namespace Oblatix.ManicTime.Shared.TimeSheet;

/// <summary>What a timesheet groups its rows by (the "groupBy" list).</summary>
public enum ColumnType
{
	/// <summary>Every tag of the combination, a column each.</summary>
	Tags = 0,
	Tag1 = 1,
	Tag2 = 2,
	Tag3 = 3,
	Tag4 = 4,
	Notes = 5,
	Day = 6,
	Month = 7,
	Year = 8,
	User = 9,
	Device = 10,
	Billable = 11
}

namespace Oblatix.ManicTime.Shared.TimeSheet;

/// <summary>The totals columns of a timesheet: one a period.</summary>
public interface IColumnGenerator
{
	/// <summary>
	/// The length of every row's totals arrays.
	/// </summary>
	int ColumnsCount { get; }

	/// <summary>The days between the two times (both included) that the timesheet counts.</summary>
	DateTime[] DatesInRange(DateTime from, DateTime to);

	/// <summary>The totals column a day counts in; -1 for none.</summary>
	int GetColumnIndex(DateTime date);
}

namespace Oblatix.ManicTime.Shared.TimeSheet;

/// <summary>A column a timesheet can group by: the values an activity has in it.</summary>
public interface IColumnOption
{
	ColumnType ColumnType { get; }

	/// <summary>The activity's values; a column with <see cref="MultipleColumns"/> spreads them over a column each.</summary>
	Func<TimeSheetActivity, IEnumerable<object>> Rows { get; }

	/// <summary>
	/// Without it, only the first value counts, and the name is asked for with index 0.
	/// </summary>
	bool MultipleColumns { get; }

	/// <summary>The name of the column (of the n-th column, counted from 1, with <see cref="MultipleColumns"/>).</summary>
	Func<int, string> GetIndexName { get; }
}

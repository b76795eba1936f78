using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Time;

namespace Oblatix.ManicTime.Shared.TimeSheet;

/// <summary>
/// Builds a timesheet from activities: a row for each combination of values in the grouping columns, with the time
/// (seconds) in each totals column; with two or more grouping columns, each group of the first column with more than one row also gets a totals row before its rows.
/// </summary>
public class TimeSheetTreeBuilder
{
	private readonly IColumnOption[] _columnOptions;
	private readonly bool _includeNotes;
	private readonly IColumnGenerator _columnGenerator;
	private readonly DayStartShift _dayStartShift;
	private readonly Func<TimeSheetActivity, DateTime, int> _getElapsedSecondsForDate;
	private readonly Dictionary<string, (object[][] Values, TagNode Node)> _rows = new();
	private readonly int[] _columnCounts;

	public TimeSheetTreeBuilder(IEnumerable<IColumnOption> columnOptions, bool includeNotes, IColumnGenerator columnGenerator, DayStartShift dayStartShift,
		Func<TimeSheetActivity, DateTime, int>? getElapsedSecondsForDate = null)
	{
		_columnOptions = columnOptions.ToArray();
		_includeNotes = includeNotes;
		_columnGenerator = columnGenerator;
		_dayStartShift = dayStartShift;
		// The default moves both times back by the shift, so a shifted day lines up with a
		// calendar date. With a 6-hour shift, 05:00 on the 2nd counts on the 1st.
		_getElapsedSecondsForDate = getElapsedSecondsForDate ?? ((activity, date) => (int)SharedDateTimeHelper
			.GetDateDuration(date, activity.StartTime.Subtract(dayStartShift).DateTime, activity.EndTime.Subtract(dayStartShift).DateTime).TotalSeconds);
		// Every grouping column starts one column wide. A multiple-value column widens to the most
		// values seen, so read the columns only after every activity has been added.
		_columnCounts = _columnOptions.Select(_ => 1).ToArray();
	}

	/// <summary>Counts the activity (a part of one day) in its row.</summary>
	public void AddActivity(TimeSheetActivity activity)
	{
		var values = _columnOptions.Select(a => a.Rows(activity).ToArray()).ToArray();
		for (var i = 0; i < values.Length; i++)
		{
			if (!_columnOptions[i].MultipleColumns)
			{
				// A single column keeps only the first value.
				values[i] = values[i].Take(1).ToArray();
			}

			_columnCounts[i] = Math.Max(_columnCounts[i], values[i].Length);
		}

		var key = string.Join("\u0001", values.Select(a => string.Join("\u0002", a.Select(ValueKey))));
		if (!_rows.TryGetValue(key, out var row))
		{
			// Its values are set in GetTreeList, once every column's width is known.
			row = (values, new TagNode(new Dictionary<string, object>(), _columnGenerator.ColumnsCount));
			_rows.Add(key, row);
		}

		var shiftedStart = activity.StartTime.Subtract(_dayStartShift).DateTime;
		var shiftedEnd = activity.EndTime.Subtract(_dayStartShift).DateTime;
		// The dates run from the shifted start's date to the shifted end, matching the shift
		// applied when the seconds are counted.
		foreach (var date in _columnGenerator.DatesInRange(shiftedStart.Date, shiftedEnd))
		{
			var index = _columnGenerator.GetColumnIndex(date);
			var seconds = _getElapsedSecondsForDate(activity, date);
			// A negative index means the date has no totals column. Zero or negative seconds add
			// nothing, though the row is still created.
			if (index >= 0 && seconds > 0)
			{
				row.Node.PartialTotals[index] += seconds;
			}
		}

		if (_includeNotes)
		{
			// Notes are kept by the unshifted start.
			row.Node.AddNotes(activity.StartTime, activity.Notes);
		}
	}

	/// <summary>The grouping columns; a column with multiple values gets as many columns as the most values an activity had.</summary>
	public GeneratedColumn[] GetColumnNames()
	{
		// A multiple-value column is named 1 to its width, and a single column is named with index
		// 0.
		return _columnOptions
			.SelectMany((option, i) => option.MultipleColumns
				? Enumerable.Range(1, _columnCounts[i]).Select(n => new GeneratedColumn(option.GetIndexName(n), option.ColumnType))
				: new[] { new GeneratedColumn(option.GetIndexName(0), option.ColumnType) })
			.ToArray();
	}

	/// <summary>Rounds each row's totals and sums them into <see cref="TagNode.Total"/>.</summary>
	public void UpdateRoundedTotals(TimeSheetRounding rounding)
	{
		// Each totals column is rounded on its own and then summed. With Nearest at 900 seconds,
		// two columns of 400 seconds round to 0 each, so the total is 0, not 900.
		foreach (var (_, node) in _rows.Values)
		{
			for (var i = 0; i < node.PartialTotals.Length; i++)
			{
				node.RoundedPartialTotals[i] = rounding.Round(node.PartialTotals[i]);
			}

			node.Total = node.RoundedPartialTotals.Sum();
		}
	}

	/// <summary>The rows with time, by their values; the totals row of a group before the group's rows.</summary>
	public List<TagNode> GetTreeList()
	{
		var columns = GetColumnNames();
		// Rows with no positive total are left out. Call UpdateRoundedTotals first, because totals
		// rows sum the rounded values.
		var rows = _rows.Values
			.Where(a => a.Node.PartialTotals.Any(t => t > 0))
			.Select(a => (Values: Flatten(a.Values), a.Node))
			.OrderBy(a => a.Values, ValuesComparer.Instance)
			.ToList();

		foreach (var (values, node) in rows)
		{
			for (var i = 0; i < columns.Length; i++)
			{
				// Flatten pads each row to the widths GetColumnNames uses, so both have the same
				// length.
				node.SetValue(columns[i].Name, values[i]);
			}
		}

		// With one grouping column there are no totals rows.
		if (columns.Length < 2)
		{
			return rows.Select(a => a.Node).ToList();
		}

		var result = new List<TagNode>();
		// GroupBy keeps the order of first appearance, so the sorted groups stay in order. Groups
		// are keyed by the text of the first value.
		foreach (var group in rows.GroupBy(a => ValueKey(a.Values[0])))
		{
			// A group with a single row gets no totals row.
			if (group.Count() == 1)
			{
				result.Add(group.Single().Node);
				continue;
			}

			var totals = new TagNode(new Dictionary<string, object> { [columns[0].Name] = group.First().Values[0] }, _columnGenerator.ColumnsCount, true);
			foreach (var (_, node) in group)
			{
				for (var i = 0; i < node.RoundedPartialTotals.Length; i++)
				{
					totals.PartialTotals[i] += node.PartialTotals[i];
					// The group's rounded totals are the sum of its rows' rounded totals, not the
					// rounding of the summed seconds.
					totals.RoundedPartialTotals[i] += node.RoundedPartialTotals[i];
				}
			}

			totals.Total = totals.RoundedPartialTotals.Sum();
			result.Add(totals);
			result.AddRange(group.Select(a => a.Node));
		}

		return result;
	}

	private object[] Flatten(object[][] values)
	{
		// Missing values are padded with "", so every row has the same width.
		return values
			.SelectMany((a, i) => Enumerable.Range(0, _columnOptions[i].MultipleColumns ? _columnCounts[i] : 1).Select(n => n < a.Length ? a[n] : ""))
			.ToArray();
	}

	/// <summary>
	/// Dates use the round-trip format, and a value whose ToString gives null becomes "".
	/// </summary>
	private static string ValueKey(object value) => value switch
	{
		DateTime dateTime => dateTime.ToString("O"),
		_ => value.ToString() ?? ""
	};

	private sealed class ValuesComparer : IComparer<object[]>
	{
		public static readonly ValuesComparer Instance = new();

		public int Compare(object[]? x, object[]? y)
		{
			for (var i = 0; i < Math.Min(x!.Length, y!.Length); i++)
			{
				// Values of one comparable type compare natively, so dates and numbers sort by
				// value. Anything else compares as text, ignoring case, in the current culture.
				var result = x[i] is IComparable comparable && x[i].GetType() == y[i].GetType()
					? comparable.CompareTo(y[i])
					: StringComparer.CurrentCultureIgnoreCase.Compare(ValueKey(x[i]), ValueKey(y[i]));
				if (result != 0)
				{
					return result;
				}
			}

			// When one row is a prefix of the other, the shorter row comes first.
			return x.Length.CompareTo(y.Length);
		}
	}
}

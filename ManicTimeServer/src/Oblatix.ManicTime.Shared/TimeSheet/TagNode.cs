namespace Oblatix.ManicTime.Shared.TimeSheet;

/// <summary>A row of a timesheet: its values in the grouping columns and its totals (in seconds) a totals column each.</summary>
public class TagNode
{
	private readonly Dictionary<string, object> _values;
	/// <summary>
	/// Each note is kept with the start of its activity, so notes can be picked by time range.
	/// </summary>
	private readonly List<(DateTimeOffset StartTime, string Notes)> _notes = new();

	public TagNode(Dictionary<string, object> values, int totalsCount, bool isTotalsNode = false)
	{
		_values = values;
		// One slot for each totals column. All stay zero until the builder adds seconds and rounds
		// them.
		PartialTotals = new int[totalsCount];
		RoundedPartialTotals = new int[totalsCount];
		IsTotalsNode = isTotalsNode;
	}

	/// <summary>The value in the column of that name; "" for none.</summary>
	public object this[string columnName] => _values.TryGetValue(columnName, out var value) ? value : "";

	public void SetValue(string columnName, object value)
	{
		_values[columnName] = value;
	}

	/// <summary>A row totalling the rows of a group (of the first column's value).</summary>
	public bool IsTotalsNode { get; }

	public int[] PartialTotals { get; }

	public int[] RoundedPartialTotals { get; }

	/// <summary>The sum of <see cref="RoundedPartialTotals"/>.</summary>
	public int Total { get; set; }

	/// <summary>The distinct notes of the row's activities.</summary>
	public string Comments => GetDistinctCommentsInRange(DateTimeOffset.MinValue, null).CombineNotes();

	public void AddNotes(DateTimeOffset startTime, string? notes)
	{
		// Blank notes are not kept, and the rest are trimmed, so notes that differ only in
		// surrounding spaces count once.
		if (!string.IsNullOrWhiteSpace(notes))
		{
			_notes.Add((startTime, notes.Trim()));
		}
	}

	/// <summary>The distinct notes of the row's activities that start from <paramref name="from"/> to before <paramref name="to"/> (no end when null).</summary>
	public string[] GetDistinctCommentsInRange(DateTimeOffset from, DateTimeOffset? to)
	{
		// Distinct compares the notes case-sensitively.
		return _notes
			.Where(a => a.StartTime >= from && (to == null || a.StartTime < to))
			.Select(a => a.Notes)
			.Distinct()
			.ToArray();
	}

	/// <summary>The row's tags, as a tag combination is shown ("Project, Task").</summary>
	public static string GetDisplayName(TagNode node)
	{
		// Only keys starting with "Tag " that hold a non-empty string count. The keys are ordered
		// ordinally, so "Tag 10" sorts before "Tag 2".
		return string.Join(", ", node._values
			.Where(a => a.Key.StartsWith("Tag ", StringComparison.Ordinal) && a.Value is string { Length: > 0 })
			.OrderBy(a => a.Key, StringComparer.Ordinal)
			.Select(a => a.Value));
	}
}

namespace Oblatix.ManicTime.Shared.DataExport.PlainText;

/// <summary>A table as tab-separated text, a row a line (for pasting into a spreadsheet); tabs and line breaks in values become spaces.</summary>
public static class TsvPlainTextDataExporter
{
	public static string Format(object?[,] table, ExportDataSettings settings)
	{
		// CRLF is replaced first so that it becomes one space instead of two.
		var lines = Enumerable.Range(0, table.GetLength(0)).Select(row => string.Join("\t",
			Enumerable.Range(0, table.GetLength(1)).Select(column => ExportValueFormatter.Format(table[row, column], settings)
				.Replace("\r\n", " ").Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' '))));
		// Lines are joined with the platform newline, and the last line gets none.
		return string.Join(Environment.NewLine, lines);
	}
}

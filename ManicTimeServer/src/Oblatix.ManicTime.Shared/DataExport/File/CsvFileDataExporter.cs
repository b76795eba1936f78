/*
 * Turns a two-dimensional table into CSV text on the caller's stream. Each row is formatted cell
 * by cell through ExportValueFormatter, quoted where needed, joined with the delimiter and ended
 * with CRLF. The writer is flushed once after the last row. Because the writer is built with
 * leaveOpen, the stream stays open after Dispose.
 */
using System.Text;

namespace Oblatix.ManicTime.Shared.DataExport.File;

/// <summary>Writes a table as CSV with the export's delimiter (a comma when none is set); values holding it, quotes or line breaks are quoted.</summary>
public class CsvFileDataExporter : IFileDataExporter
{
	private readonly StreamWriter _writer;
	private readonly ExportDataSettings _settings;
	private readonly string _delimiter;

	public CsvFileDataExporter(Stream stream, ExportDataSettings settings, bool writeByteOrderMark)
	{
		_writer = new StreamWriter(stream, new UTF8Encoding(writeByteOrderMark), leaveOpen: true);
		_settings = settings;
		_delimiter = string.IsNullOrEmpty(settings.CsvDelimiter) ? "," : settings.CsvDelimiter;
	}

	public async Task WriteAllLinesAsync(object?[,] table, bool firstRowIsHeader, CancellationToken cancellationToken)
	{
		for (var row = 0; row < table.GetLength(0); row++)
		{
			var values = Enumerable.Range(0, table.GetLength(1)).Select(column => Quote(ExportValueFormatter.Format(table[row, column], _settings)));
			await _writer.WriteAsync(string.Join(_delimiter, values) + "\r\n").ConfigureAwait(false);
		}

		await _writer.FlushAsync(cancellationToken).ConfigureAwait(false);
	}

	private string Quote(string value)
	{
		// Example with delimiter ";": a"b becomes "a""b", 1;2 becomes "1;2", and text without
		// special characters passes through unchanged.
		return value.Contains(_delimiter) || value.Contains('"') || value.Contains('\n') || value.Contains('\r')
			? "\"" + value.Replace("\"", "\"\"") + "\""
			: value;
	}

	public void Dispose()
	{
		_writer.Dispose();
	}
}

/*
 * Holds the formatting options of an export. Default leaves every member at its type's default, so
 * the string members are null and ExportValueFormatter uses its own date format and the plain
 * decimal point.
 */
using Oblatix.ManicTime.Shared.Display;

namespace Oblatix.ManicTime.Shared.DataExport;

/// <summary>How exported data (CSV, Excel, text) is formatted.</summary>
public record ExportDataSettings
{
	public static ExportDataSettings Default { get; } = new();

	public ExportDateTimeFormat DateTimeFormatType { get; init; }
	public string CsvDelimiter { get; init; }
	public string CustomDecimalSeparator { get; init; }
	public DisplayHourFormat DisplayHourFormat { get; init; }
	public string CustomSystemDateFormat { get; init; }
}

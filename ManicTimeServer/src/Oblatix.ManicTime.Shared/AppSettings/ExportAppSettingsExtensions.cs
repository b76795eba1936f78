/*
 * Reads and writes the CSV delimiter and date-time format used for exports. Each getter falls back
 * when nothing is stored: the delimiter to the current culture's list separator, the format to
 * System.
 */
using System.Globalization;
using Oblatix.ManicTime.Shared.DataExport;

namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>The "export" settings.</summary>
public static class ExportAppSettingsExtensions
{
	/// <summary>
	/// An unset delimiter follows CurrentCulture at read time, for example "," for en-US and ";"
	/// for de-DE, so the result can vary with the calling thread's culture.
	/// </summary>
	private const string CsvDelimiterKey = "export.csvDelimiter";
	private const string DateTimeFormatKey = "export.dateTimeFormat";

	/// <summary>The saved CSV delimiter, the culture's list separator when none is saved.</summary>
	public static string GetExportCsvDelimiter(this IGlobalAppSettingsSnapshot snapshot) =>
		snapshot.Get<string?>(CsvDelimiterKey) ?? CultureInfo.CurrentCulture.TextInfo.ListSeparator;

	public static void SetExportCsvDelimiter(this IGlobalAppSettingsUpdater updater, string value) =>
		updater.Update(CsvDelimiterKey, value);

	public static ExportDateTimeFormat GetExportDateTimeFormat(this IGlobalAppSettingsSnapshot snapshot) =>
		snapshot.Get<ExportDateTimeFormat?>(DateTimeFormatKey) ?? ExportDateTimeFormat.System;

	public static void SetExportDateTimeFormat(this IGlobalAppSettingsUpdater updater, ExportDateTimeFormat value) =>
		updater.Update(DateTimeFormatKey, value);
}

namespace Oblatix.ManicTime.Shared.DataExport.File;

/// <summary>Exports tables to CSV or Excel files.</summary>
public class FileDataExportService
{
	/// <summary>An exporter writing the format to the stream; <paramref name="writeByteOrderMark"/> starts a text file with the UTF-8 byte order mark.</summary>
	public Task<IFileDataExporter> OpenAsync(Stream stream, ExportType exportType, ExportDataSettings settings, bool writeByteOrderMark, CancellationToken cancellationToken)
	{
		// An unknown export type throws here, before anything is written to the stream.
		IFileDataExporter exporter = exportType switch
		{
			ExportType.Csv => new CsvFileDataExporter(stream, settings, writeByteOrderMark),
			ExportType.Excel => new ExcelFileDataExporter(stream, settings),
			_ => throw new ArgumentOutOfRangeException(nameof(exportType), exportType, null)
		};
		// Nothing is awaited, so the task is already complete when it is returned.
		return Task.FromResult(exporter);
	}
}

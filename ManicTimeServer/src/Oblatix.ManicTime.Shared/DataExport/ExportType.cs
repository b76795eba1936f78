namespace Oblatix.ManicTime.Shared.DataExport;

/// <summary>The file formats data is exported to.</summary>
public enum ExportType
{
	/// <summary>
	/// FileDataExportService.OpenAsync throws for any value not listed here.
	/// </summary>
	Csv,
	Excel
}

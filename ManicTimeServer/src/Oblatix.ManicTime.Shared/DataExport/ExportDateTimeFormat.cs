namespace Oblatix.ManicTime.Shared.DataExport;

/// <summary>How dates and times are written in exports; System uses the display date format.</summary>
public enum ExportDateTimeFormat
{
	/// <summary>
	/// The only value and the zero value, so unset settings use it.
	/// </summary>
	System
}

/*
 * Builds the server's export settings from a global settings snapshot. It starts from the shared
 * defaults, fixes the date format type to System, and takes the CSV delimiter, decimal separator,
 * hour format and date format from the snapshot.
 */
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DataExport;
using Oblatix.ManicTime.Shared.Display;

namespace Oblatix.ManicTime.Server.DataExport
{
    public static class DataExportAppSettingsExtensions
    {
        public static ExportDataSettings GetExportSettings(this IGlobalAppSettingsSnapshot snapshot)
        {
            return ExportDataSettings.Default with
            {
                DateTimeFormatType = ExportDateTimeFormat.System,
                CsvDelimiter = snapshot.GetExportCsvDelimiter(),
                CustomDecimalSeparator = snapshot.GetDisplayDecimalSeparator(),
                DisplayHourFormat = snapshot.GetDisplayHourFormat(),
                CustomSystemDateFormat = snapshot.GetDisplayDateFormat()
            };
        }
    }
}

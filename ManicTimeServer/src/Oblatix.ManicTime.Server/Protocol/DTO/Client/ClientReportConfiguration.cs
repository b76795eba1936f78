/*
 * Pairs a client report type with its settings. Default selects LastDays with a five-day window,
 * non-automatic and without a start date.
 */
namespace Oblatix.ManicTime.Server.Protocol.DTO.Client;

internal record ClientReportConfiguration(
    ClientReportType ReportType,
    ClientReportConfigurationSettings Settings)
{
    public static readonly ClientReportConfiguration Default =
        new ClientReportConfiguration(ClientReportType.LastDays, new ClientReportConfigurationSettings(false, null, 5));
}

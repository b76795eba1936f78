/*
 * Users and date range whose work settings the reader loads.
 */
namespace Oblatix.ManicTime.Server.Reporting.ReportQueries.Work;

public record WorkSettingsParametersQuery(
	int[] UserIds,
	DateOnly From,
	DateOnly To
);

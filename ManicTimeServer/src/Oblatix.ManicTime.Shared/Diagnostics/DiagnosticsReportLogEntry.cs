/*
 * Formats a DiagnosticsReport as one log line that lists all its fields in a fixed order, by way
 * of ToString.
 */
namespace Oblatix.ManicTime.Shared.Diagnostics;

/// <summary>A diagnostics report as a log entry.</summary>
public class DiagnosticsReportLogEntry
{
	private readonly DiagnosticsReport _report;

	public DiagnosticsReportLogEntry(DiagnosticsReport report)
	{
		_report = report;
	}

	public override string ToString()
	{
		return $"Diagnostics: version {_report.ApplicationVersion}, {_report.OperatingSystem}, {_report.Runtime}, data folder {_report.DataDir}, " +
			$"reports database {_report.ReportsDatabase}, {_report.UserCount} users, {_report.TimelineCount} timelines.";
	}
}

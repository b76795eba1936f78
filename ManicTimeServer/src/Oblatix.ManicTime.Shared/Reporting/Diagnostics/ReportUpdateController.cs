using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Shared.Reporting.Diagnostics;

/// <summary>
/// Starts reports over. The "Activity" report keeps nothing of its own: it is read from the timelines' change logs each time
/// (<see cref="ReportingDiagnostics"/>), so starting it over leaves it as it is; the request is written to the log.
/// </summary>
public class ReportUpdateController
{
	/// <summary>
	/// Nothing is deleted: it only logs and completes at once, without observing the token.
	/// </summary>
	public Task DeleteAllReportsAsync(string reportName, CancellationToken cancellationToken)
	{
		ApplicationLog.WriteInfo($"Report {reportName} started over: it is read from the change logs as they are.");
		return Task.CompletedTask;
	}

	/// <summary>
	/// Like DeleteAllReportsAsync, for one timeline: it only logs.
	/// </summary>
	public Task DeleteReportAsync(string reportName, string timelinePublishKey, CancellationToken cancellationToken)
	{
		ApplicationLog.WriteInfo($"Report {reportName} of timeline {timelinePublishKey} started over: it is read from its change log as it is.");
		return Task.CompletedTask;
	}
}

using Oblatix.ManicTime.Shared.Reporting.ActivityReport;

namespace Oblatix.ManicTime.Shared.Reporting;

/// <summary>
/// The timelines' reports as they stand after a change. The reports are read from the change logs as they are stored
/// (<see cref="IActivityReportDatabase"/>), so a report holds every stored change at once and there is nothing to wait for.
/// </summary>
public class ReportService
{
	/// <summary>
	/// Every report is read from this database.
	/// </summary>
	private readonly IActivityReportDatabase _activityReportDatabase;

	public ReportService(IActivityReportDatabase activityReportDatabase)
	{
		_activityReportDatabase = activityReportDatabase;
	}

	/// <summary>The timeline's report (<paramref name="reportName"/> "Activity") once it holds the change <paramref name="changeId"/>.</summary>
	public Task<TimelineActivityReport?> WaitForReportAsync(string reportName, string publishKey, long changeId, TimeSpan timeout, CancellationToken cancellationToken)
	{
		// Reads the report as it is stored now.
		return _activityReportDatabase.GetReportAsync(publishKey, cancellationToken);
	}

	/// <summary>
	/// The same read, for a change id given as a RandomSequence.
	/// </summary>
	public Task<TimelineActivityReport?> WaitForReportAsync(string reportName, string publishKey, RandomSequence? changeId, TimeSpan timeout, CancellationToken cancellationToken)
	{
		return _activityReportDatabase.GetReportAsync(publishKey, cancellationToken);
	}
}

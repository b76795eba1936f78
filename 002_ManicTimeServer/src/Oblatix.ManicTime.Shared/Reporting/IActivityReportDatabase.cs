namespace Oblatix.ManicTime.Shared.Reporting;

/// <summary>The database reports are read from.</summary>
public interface IActivityReportDatabase
{
	/// <summary>What the reports database is: its engine and version, e.g. "SQLite 3.46.1".</summary>
	Task<string> GetReportsServerInfoAsync(CancellationToken cancellationToken);
}

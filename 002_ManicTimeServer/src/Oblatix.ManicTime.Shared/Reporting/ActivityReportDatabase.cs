using Oblatix.ManicTime.Server;

namespace Oblatix.ManicTime.Shared.Reporting;

/// <summary>Reports are read from the server's SQLite database.</summary>
public partial class ActivityReportDatabase : IActivityReportDatabase
{
	public Task<string> GetReportsServerInfoAsync(CancellationToken cancellationToken) =>
		ServerDatabaseInfo.GetAsync(cancellationToken);
}

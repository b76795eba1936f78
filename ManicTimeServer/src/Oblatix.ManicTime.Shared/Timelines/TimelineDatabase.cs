using Oblatix.ManicTime.Server;

namespace Oblatix.ManicTime.Shared.Timelines;

/// <summary>Timelines are kept in the server's own SQLite database (the Timelines and Activities tables).</summary>
public partial class TimelineDatabase : ITimelineDatabase
{
	/// <summary>
	/// Always true, because this server keeps timelines in its own database.
	/// </summary>
	public Task<bool> GetIsCoreEnabledAsync(CancellationToken cancellationToken) => Task.FromResult(true);

	/// <summary>
	/// Gives the server database's info, because the timelines live there.
	/// </summary>
	public Task<string> GetCoreServerInfoAsync(CancellationToken cancellationToken) =>
		ServerDatabaseInfo.GetAsync(cancellationToken);
}

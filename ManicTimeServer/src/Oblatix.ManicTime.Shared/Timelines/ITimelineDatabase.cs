namespace Oblatix.ManicTime.Shared.Timelines;

/// <summary>The database timelines (the core data clients publish) are kept in.</summary>
public interface ITimelineDatabase
{
	/// <summary>Whether this server keeps timelines itself.</summary>
	Task<bool> GetIsCoreEnabledAsync(CancellationToken cancellationToken);

	/// <summary>What the timeline database is: its engine and version, e.g. "SQLite 3.46.1".</summary>
	Task<string> GetCoreServerInfoAsync(CancellationToken cancellationToken);
}

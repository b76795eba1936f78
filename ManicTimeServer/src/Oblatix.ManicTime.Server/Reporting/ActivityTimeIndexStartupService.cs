using LinqToDB.Data;
using Oblatix.ManicTime.Shared.StartupServices;

namespace Oblatix.ManicTime.Server.Reporting;

/// <summary>Indexes the Activities table by timeline, entity type and start time, so that reports read a time range quickly.</summary>
public class ActivityTimeIndexStartupService : IStartupService
{
	public async Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
	{
		// IF NOT EXISTS makes later starts a no-op. Creating the index needs a writable context,
		// hence forceNonReadOnlyContext.
		await Platform.Current.OnDatabaseContextAsync(a => a.DataConnectionAdapter.ExecuteAsync(
			"CREATE INDEX IF NOT EXISTS IX_Activities_TimelineId_EntityType_StartTime ON Activities (TimelineId, EntityType, StartTime)", cancellationToken),
			forceNonReadOnlyContext: true).ConfigureAwait(false);
		// Continue lets the remaining startup services run.
		return StartupServiceStartResult.Continue;
	}

	public Task StopAsync(CancellationToken cancellationToken)
	{
		return Task.CompletedTask;
	}
}

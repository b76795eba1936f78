using LinqToDB;
using LinqToDB.Async;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Timelines;

namespace Oblatix.ManicTime.Server.Timelines;

/// <summary>The timelines of the Timelines table.</summary>
public class TimelineService : ITimelineService
{
	public async Task<Timeline[]> GetTimelinesAsync(CancellationToken cancellationToken = default)
	{
		using (Profiler.Task("TimelineService.GetTimelinesAsync"))
		{
			return await Platform.Current.OnDatabaseContextAsync(a => a.DataConnectionAdapter.Timelines
				.Select(b => new Timeline(b.TimelineKey, b.UserId, b.EnvironmentId))
				.ToArrayAsync(cancellationToken)).ConfigureAwait(false);
		}
	}
}

/*
 * Queries the undeleted activity rows of the activity entity type that have both times set,
 * ordered by start time. The query goes to LastActiveTimeReport.FirstActiveAsync, which walks the
 * rows until one is not marked inactive.
 */
using LinqToDB;
using LinqToDB.Async;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries.LastActiveTime;
using Oblatix.ManicTime.Shared.Time;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;

namespace Oblatix.ManicTime.Shared.Reporting.ReportQueries.FirstLastActiveTime;

/// <summary>When anyone on the server was first active: the start of the earliest activity that is not away time (IsActive "false").</summary>
public class FirstLastActiveTimeReport
{
	public async Task<FirstLastActiveTime> GetAsync(CancellationToken cancellationToken)
	{
		using (Profiler.Task("FirstLastActiveTimeReport.GetAsync"))
		{
			// The query is read inside the callback, while its database context is open.
			return await Platform.Current.OnDatabaseContextAsync(async a =>
			{
				var activities = a.DataConnectionAdapter.Activities
					.Where(b => b.EntityType == ActivityValues.ActivityEntity && !b.Deleted && b.StartTime != null && b.EndTime != null)
					.OrderBy(b => b.StartTime);
				var first = await LastActiveTimeReport.FirstActiveAsync(activities, cancellationToken).ConfigureAwait(false);
				// With no active row the time is null; otherwise the start is wrapped in
				// DateTimeSeconds.
				return new FirstLastActiveTime(first?.StartTime is { } start ? new DateTimeSeconds(start) : null);
			}).ConfigureAwait(false);
		}
	}
}

using System.Runtime.CompilerServices;
using LinqToDB;
using LinqToDB.Async;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;
using Oblatix.ManicTime.Shared.Time;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;

namespace Oblatix.ManicTime.Server.Reporting;

/// <summary>The reports of the timelines, read from their change logs as they are now (<see cref="ActivityReportLoader"/>).</summary>
public class ActivityReportDatabase : IActivityReportDatabase
{
	public async IAsyncEnumerable<TimelineActivitySummary> GetTimelineActivitySummaries(string[] timelinePublishKeys, [EnumeratorCancellation] CancellationToken cancellationToken)
	{
		TimelineActivitySummary[] summaries;
		using (Profiler.Task("ActivityReportDatabase.GetTimelineActivitySummaries"))
		{
			summaries = await Platform.Current.OnDatabaseContextAsync(async a =>
			{
				var db = a.DataConnectionAdapter;
				var rows = await (from timeline in db.Timelines
						join activity in db.Activities on timeline.TimelineId equals activity.TimelineId
						where timelinePublishKeys.Contains(timeline.PublishKey) && activity.EntityType == ActivityValues.ActivityEntity && !activity.Deleted
							&& activity.StartTime != null && activity.EndTime != null
						group activity by timeline.PublishKey
						into g
						select new { PublishKey = g.Key, First = g.Min(b => b.StartTime), Last = g.Max(b => b.EndTime) })
					.ToArrayAsync(cancellationToken).ConfigureAwait(false);
				return rows.Select(b => new TimelineActivitySummary(b.PublishKey, new DateTimeSeconds(b.First!.Value), new DateTimeSeconds(b.Last!.Value))).ToArray();
			}).ConfigureAwait(false);
		}

		foreach (var summary in summaries)
		{
			yield return summary;
		}
	}
}

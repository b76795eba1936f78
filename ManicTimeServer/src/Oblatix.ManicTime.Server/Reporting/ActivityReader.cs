/*
 * Reads the activities of the requested timelines within a time range, together with their groups
 * and group lists, from the database in one batch. Both enumerations first load the whole batch,
 * then yield its activities ordered by start time; the second one skips those its filter rejects.
 */
using System.Runtime.CompilerServices;
using LinqToDB;
using LinqToDB.Async;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Reporting;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport.ActivityReader;

namespace Oblatix.ManicTime.Server.Reporting;

/// <summary>Reads activities of timelines by time range from their change logs (<see cref="ActivityReportLoader"/>).</summary>
public class ActivityReader : IActivityReader
{
	public async IAsyncEnumerable<ActivityReportActivity> GetAsync(GetActivitiesQuery query, [EnumeratorCancellation] CancellationToken cancellationToken)
	{
		var batch = await GetBatchAsync(query, cancellationToken).ConfigureAwait(false);
		foreach (var activity in batch.Activities.Values)
		{
			yield return activity;
		}
	}

	public async IAsyncEnumerable<ActivityReportActivity> GetAsync(GetActivitiesQuery query, GetActivitiesOptions options, [EnumeratorCancellation] CancellationToken cancellationToken)
	{
		await foreach (var activity in GetAsync(query, cancellationToken).ConfigureAwait(false))
		{
			// A null filter keeps every activity.
			if (options.Filter == null || options.Filter(activity))
			{
				yield return activity;
			}
		}
	}

	public async Task<ActivitiesBatch> GetBatchAsync(GetActivitiesQuery query, CancellationToken cancellationToken)
	{
		// Only the General query is handled; any other kind fails this cast.
		var general = (GetActivitiesQuery.General)query;
		using (Profiler.Task("ActivityReader.GetBatchAsync"))
		{
			return await Platform.Current.OnDatabaseContextAsync(async a =>
			{
				var db = a.DataConnectionAdapter;
				// Keys with no matching timeline are skipped without error.
				var timelines = await db.Timelines.Where(b => general.TimelineKeys.Contains(b.TimelineKey)).ToArrayAsync(cancellationToken).ConfigureAwait(false);
				var activities = new List<ActivityReportActivity>();
				var groups = new Dictionary<int, ReportGroup>();
				var groupLists = new Dictionary<int, ReportGroupList>();
				foreach (var timeline in timelines)
				{
					var (timelineGroups, timelineGroupLists) = await ActivityReportLoader.LoadGroupsAsync(db, timeline, cancellationToken).ConfigureAwait(false);
					// Activity ids must be unique across the loaded timelines, since the result is
					// keyed by them.
					activities.AddRange(await ActivityReportLoader.LoadActivitiesAsync(db, timeline, general.FromTime, general.ToTime, timelineGroups, timelineGroupLists, cancellationToken).ConfigureAwait(false));
					// Groups and group lists of all timelines are merged by id; when two timelines
					// share an id, the later one wins.
					timelineGroups.Each(b => groups[b.Key] = b.Value);
					timelineGroupLists.Each(b => groupLists[b.Key] = b.Value);
				}

				// Ordered by start time: a Dictionary keeps the order its entries were added in while none is removed.
				return new ActivitiesBatch(query, activities.OrderBy(b => b.StartTime).ToDictionary(b => b.ActivityId), groups, groupLists);
			}).ConfigureAwait(false);
		}
	}
}

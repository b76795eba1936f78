/*
 * Serves report data for timelines found by publish key or schema, loading groups and group lists
 * through ActivityReportLoader on a fresh database context per call. The per-key lookups load the
 * whole report and filter it in memory, returning an empty array for an unknown publish key.
 * Common groups are merged across all timelines of a schema, and activity summaries give each
 * timeline's first start and last end.
 */
using System.Runtime.CompilerServices;
using LinqToDB;
using LinqToDB.Async;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Reporting;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;
using Oblatix.ManicTime.Shared.Time;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;

namespace Oblatix.ManicTime.Server.Reporting;

/// <summary>The reports of the timelines, read from their change logs as they are now (<see cref="ActivityReportLoader"/>).</summary>
public class ActivityReportDatabase : IActivityReportDatabase, IEntityReportDatabase
{
	/// <summary>
	/// The same object serves both interfaces.
	/// </summary>
	public IEntityReportDatabase EntityReportDatabase => this;

	public Task<string> GetReportsServerInfoAsync(CancellationToken cancellationToken) =>
		ServerDatabaseInfo.GetAsync(cancellationToken);

	public async Task<TimelineActivityReport?> GetReportAsync(string publishKey, CancellationToken cancellationToken)
	{
		using (Profiler.Task("ActivityReportDatabase.GetReportAsync"))
		{
			return await Platform.Current.OnDatabaseContextAsync(async a =>
			{
				var db = a.DataConnectionAdapter;
				var timeline = await db.Timelines.FirstOrDefaultAsync(b => b.PublishKey == publishKey, cancellationToken).ConfigureAwait(false);
				// An unknown publish key gives null, which the lookups below turn into an empty
				// array.
				if (timeline == null)
				{
					return null;
				}

				var (groups, groupLists) = await ActivityReportLoader.LoadGroupsAsync(db, timeline, cancellationToken).ConfigureAwait(false);
				return new TimelineActivityReport(timeline.TimelineKey, timeline.PublishKey, groups, groupLists);
			}).ConfigureAwait(false);
		}
	}

	public async Task<ReportGroupList[]> GetGroupListsAsync(string publishKey, string[] keys, CancellationToken cancellationToken)
	{
		var report = await GetReportAsync(publishKey, cancellationToken).ConfigureAwait(false);
		// Keys match regardless of case; keys with no match are simply absent from the result.
		return report?.GroupLists.Values.Where(a => keys.Contains(a.Key, StringComparer.OrdinalIgnoreCase)).ToArray() ?? Array.Empty<ReportGroupList>();
	}

	public async Task<ReportGroup[]> GetGroupsAsync(string publishKey, int[] groupIds, CancellationToken cancellationToken)
	{
		var report = await GetReportAsync(publishKey, cancellationToken).ConfigureAwait(false);
		return report?.Groups.Values.Where(a => groupIds.Contains(a.GroupId)).ToArray() ?? Array.Empty<ReportGroup>();
	}

	public async Task<ActivityReportCommonGroup[]> GetCommonGroupsAsync(ReportGroupType groupType, string[] keys, CancellationToken cancellationToken)
	{
		using (Profiler.Task("ActivityReportDatabase.GetCommonGroupsAsync"))
		{
			// Only timelines whose schema matches the group type are searched.
			var schemaName = ReportGroupTypeMap.GetSchemaName(groupType);
			var groups = await Platform.Current.OnDatabaseContextAsync(async a =>
			{
				var db = a.DataConnectionAdapter;
				var timelines = await db.Timelines.Where(b => b.SchemaName == schemaName).ToArrayAsync(cancellationToken).ConfigureAwait(false);
				var result = new List<ReportGroup>();
				foreach (var timeline in timelines)
				{
					var (timelineGroups, _) = await ActivityReportLoader.LoadGroupsAsync(db, timeline, cancellationToken).ConfigureAwait(false);
					result.AddRange(timelineGroups.Values.Where(b => keys.Contains(b.Key, StringComparer.OrdinalIgnoreCase)));
				}

				return result;
			}).ConfigureAwait(false);

			// Returns one group per key, in the order of the keys, preferring a match that has a
			// small icon. The sort is stable, so among equal matches the first loaded wins.
			// Example: key "x" found in timeline A without an icon and in B with one gives B's
			// group. Keys with no match are dropped, and a repeated key repeats its group.
			return keys
				.Select(key => groups.Where(a => string.Equals(a.Key, key, StringComparison.OrdinalIgnoreCase)).OrderBy(a => a.Icon16 == null).FirstOrDefault())
				.Where(a => a != null)
				.Select(a => new ActivityReportCommonGroup(a!.Key, a.Name, a.Color, a.Icon16, a.Icon32))
				.ToArray();
		}
	}

	public async IAsyncEnumerable<TimelineActivitySummary> GetTimelineActivitySummaries(string[] timelinePublishKeys, [EnumeratorCancellation] CancellationToken cancellationToken)
	{
		TimelineActivitySummary[] summaries;
		using (Profiler.Task("ActivityReportDatabase.GetTimelineActivitySummaries"))
		{
			summaries = await Platform.Current.OnDatabaseContextAsync(async a =>
			{
				var db = a.DataConnectionAdapter;
				// Only undeleted activity entities with both times set count, so timelines with
				// none are missing from the result. The null checks in the query make the Value
				// calls below safe to evaluate.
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

		// The summaries are read into an array inside the profiled block, so the connection is
		// closed and profiling has ended before the caller consumes them.
		foreach (var summary in summaries)
		{
			yield return summary;
		}
	}
}

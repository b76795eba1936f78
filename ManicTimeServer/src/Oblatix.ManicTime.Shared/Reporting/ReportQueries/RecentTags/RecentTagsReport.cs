/*
 * Reads, for each timeline whose publish key the query names, its undeleted activities of the
 * activity entity type, at most 1000 and the most recently revised first. Each activity's group
 * list id comes from its JSON values and is looked up among that timeline's loaded group lists.
 * Activities with no id, or with an id that is not found, are skipped. The newest revision id
 * becomes the change sequence that orders and deduplicates the results.
 */
using LinqToDB;
using LinqToDB.Async;
using Newtonsoft.Json;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Reporting;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;

namespace Oblatix.ManicTime.Shared.Reporting.ReportQueries.RecentTags;

/// <summary>
/// The tag combinations, with their notes, of the tag activities last changed on the timelines: each combination and
/// notes once, the most recent first, at most <see cref="MaxCount"/>.
/// </summary>
public class RecentTagsReport
{
	public const int MaxCount = 20;

	/// <summary>
	/// Limits the activities read per timeline, so a combination used only on older activities can
	/// be missing from the result.
	/// </summary>
	private const int MaxActivityCount = 1000;

	public async Task<RecentTagsReportResult[]> GetAsync(GetRecentTagsQuery query, CancellationToken cancellationToken)
	{
		using (Profiler.Task("RecentTagsReport.GetAsync"))
		{
			return await Platform.Current.OnDatabaseContextAsync(async a =>
			{
				var db = a.DataConnectionAdapter;
				var results = new List<RecentTagsReportResult>();
				foreach (var timeline in await db.Timelines.Where(b => query.TimelinePublishKeys.Contains(b.PublishKey)).ToArrayAsync(cancellationToken).ConfigureAwait(false))
				{
					var (_, groupLists) = await ActivityReportLoader.LoadGroupsAsync(db, timeline, cancellationToken).ConfigureAwait(false);
					var groupListsByEntityId = groupLists.Values.ToDictionary(b => b.EntityId);
					// lastRevisionId is the highest revision id of the activity, and sorting by it
					// descending puts the most recently changed activities first before the cap
					// applies.
					var activities = await (from activity in db.Activities
							where activity.TimelineId == timeline.TimelineId && activity.EntityType == ActivityValues.ActivityEntity && !activity.Deleted
							let lastRevisionId = db.ActivityRevisions.Where(b => b.ActivityId == activity.ActivityId).Max(b => b.ActivityRevisionId)
							orderby lastRevisionId descending
							select new { activity.Values, LastRevisionId = lastRevisionId })
						.Take(MaxActivityCount)
						.ToArrayAsync(cancellationToken).ConfigureAwait(false);
					foreach (var activity in activities)
					{
						// A null Values column counts as no values, so that activity has no group
						// list id and is skipped.
						var values = activity.Values == null ? new Dictionary<string, string?>() : JsonConvert.DeserializeObject<Dictionary<string, string?>>(activity.Values)!;
						if (values.TryGetValue(ActivityValues.GroupListId, out var groupListId) && groupListId != null && groupListsByEntityId.TryGetValue(groupListId, out var groupList))
						{
							results.Add(new RecentTagsReportResult(groupList.Key, values.GetValueOrDefault(ActivityValues.Notes), activity.LastRevisionId));
						}
					}
				}

				// Case is ignored in the combination, and null notes equal empty notes. For
				// example, "Work" with null notes at sequence 5 and "work" with "" at sequence 9
				// become one entry, the one with sequence 9 and its spelling.
				return results
					.GroupBy(b => (b.TagCombination.ToLowerInvariant(), b.Notes ?? ""))
					.Select(b => b.MaxBy(c => c.ChangeSequence)!)
					.OrderByDescending(b => b.ChangeSequence)
					.Take(MaxCount)
					.ToArray();
			}).ConfigureAwait(false);
		}
	}
}

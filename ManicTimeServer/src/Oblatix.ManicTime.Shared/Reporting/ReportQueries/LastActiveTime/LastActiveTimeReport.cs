/*
 * For each owner of the query's timelines, resolves the timeline keys to row ids, then reads that
 * owner's undeleted activity rows twice. The first read goes by start time to find the first
 * active row, and the second by end time descending to find the last. FirstActiveAsync streams the
 * rows in order and returns the first whose Values JSON does not set IsActive to "false", so it
 * stops at the first match instead of loading every row.
 */
using LinqToDB;
using LinqToDB.Async;
using Newtonsoft.Json;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Data.Dao;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;

namespace Oblatix.ManicTime.Shared.Reporting.ReportQueries.LastActiveTime;

/// <summary>
/// When each person was first and last active: the start of the earliest and the end of the latest activity of the query's
/// timelines that is not away time (IsActive "false").
/// </summary>
public class LastActiveTimeReport
{
	public async Task<GetLastActiveTimeGroup[]> GetAsync(GetLastActiveTimeQuery query, CancellationToken cancellationToken)
	{
		using (Profiler.Task("LastActiveTimeReport.GetAsync"))
		{
			// Only Person grouping is supported; any other unit throws before the database is
			// touched.
			if (query.GroupBy != GroupByUnit.Person)
			{
				throw new ArgumentOutOfRangeException(nameof(query), query.GroupBy, "The last active time is reported by person.");
			}

			return await Platform.Current.OnDatabaseContextAsync(async a =>
			{
				var db = a.DataConnectionAdapter;
				var result = new List<GetLastActiveTimeGroup>();
				// Gives one result per owner, identified by the user id as text. An owner whose
				// timelines hold no active row still gets a result, with null times.
				foreach (var owner in query.Query.Timelines.GroupBy(b => b.Owner.UserId))
				{
					var timelineKeys = owner.Select(b => b.TimelineKey).ToArray();
					var timelineIds = await db.Timelines.Where(b => timelineKeys.Contains(b.TimelineKey)).Select(b => b.TimelineId).ToArrayAsync(cancellationToken).ConfigureAwait(false);
					var activities = db.Activities.Where(b => timelineIds.Contains(b.TimelineId) && b.EntityType == ActivityValues.ActivityEntity && !b.Deleted && b.StartTime != null && b.EndTime != null);
					var first = await FirstActiveAsync(activities.OrderBy(b => b.StartTime), cancellationToken).ConfigureAwait(false);
					// The row that ends last is picked, which may differ from the row that started
					// last.
					var last = await FirstActiveAsync(activities.OrderByDescending(b => b.EndTime), cancellationToken).ConfigureAwait(false);
					result.Add(new GetLastActiveTimeGroup(owner.Key.ToString(), first?.StartTime, last?.EndTime));
				}

				return result.ToArray();
			}).ConfigureAwait(false);
		}
	}

	internal static async Task<ActivityDao?> FirstActiveAsync(IQueryable<ActivityDao> activities, CancellationToken cancellationToken)
	{
		await foreach (var activity in activities.AsAsyncEnumerable().WithCancellation(cancellationToken).ConfigureAwait(false))
		{
			// Null Values means there is no IsActive key, which counts as active. The comparison
			// ignores case, so "False" is away time too.
			var values = activity.Values == null ? null : JsonConvert.DeserializeObject<Dictionary<string, string?>>(activity.Values);
			if (!string.Equals(values?.GetValueOrDefault(ActivityValues.IsActive), "false", StringComparison.OrdinalIgnoreCase))
			{
				return activity;
			}
		}

		// Every row was away time, or there were no rows.
		return null;
	}
}

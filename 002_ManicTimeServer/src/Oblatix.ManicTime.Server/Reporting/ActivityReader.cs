using System.Runtime.CompilerServices;
using LinqToDB;
using LinqToDB.Async;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport.ActivityReader;

namespace Oblatix.ManicTime.Server.Reporting;

/// <summary>Reads activities of timelines by time range from their change logs (<see cref="ActivityReportLoader"/>).</summary>
public class ActivityReader : IActivityReader
{
	public async IAsyncEnumerable<ActivityReportActivity> GetAsync(GetActivitiesQuery query, [EnumeratorCancellation] CancellationToken cancellationToken)
	{
		var general = (GetActivitiesQuery.General)query;
		ActivityReportActivity[] activities;
		using (Profiler.Task("ActivityReader.GetAsync"))
		{
			activities = await Platform.Current.OnDatabaseContextAsync(async a =>
			{
				var db = a.DataConnectionAdapter;
				var timelines = await db.Timelines.Where(b => general.TimelineKeys.Contains(b.TimelineKey)).ToArrayAsync(cancellationToken).ConfigureAwait(false);
				var result = new List<ActivityReportActivity>();
				foreach (var timeline in timelines)
				{
					var (groups, groupLists) = await ActivityReportLoader.LoadGroupsAsync(db, timeline, cancellationToken).ConfigureAwait(false);
					result.AddRange(await ActivityReportLoader.LoadActivitiesAsync(db, timeline, general.FromTime, general.ToTime, groups, groupLists, cancellationToken).ConfigureAwait(false));
				}

				return result.OrderBy(b => b.StartTime).ToArray();
			}).ConfigureAwait(false);
		}

		foreach (var activity in activities)
		{
			yield return activity;
		}
	}
}

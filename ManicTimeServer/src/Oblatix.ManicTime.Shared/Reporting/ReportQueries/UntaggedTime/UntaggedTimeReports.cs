/*
 * Computes a user's untagged active time from the shifted start of the first day to the shifted
 * start of the day after the last. The active intervals of the user's computer usage and
 * application timelines are clipped to that range and merged into disjoint, ordered intervals.
 * Each merged interval then has the clipped intervals of the user's tag and category timelines
 * subtracted from it. The result's FromDate is the unshifted midnight of the first day.
 */
using Oblatix.ManicTime.Shared.Intervals;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport.ActivityReader;
using Oblatix.ManicTime.Shared.Timelines;

namespace Oblatix.ManicTime.Shared.Reporting.ReportQueries.UntaggedTime;

/// <summary>
/// The time a user was active at the computer (the active time of its computer usage timelines and the activities of
/// its applications timelines) that the activities of its tags and automatic tags timelines do not cover.
/// </summary>
public class UntaggedTimeReports
{
	/// <summary>
	/// Timelines are matched to these lists by their schema type name.
	/// </summary>
	private static readonly string[] ActiveSchemaNames = { ReportGroupTypeMap.GetSchemaName(ReportGroupType.ComputerUsage), ReportGroupTypeMap.GetSchemaName(ReportGroupType.Application) };
	private static readonly string[] TaggedSchemaNames = { ReportGroupTypeMap.GetSchemaName(ReportGroupType.Tag), ReportGroupTypeMap.GetSchemaName(ReportGroupType.Category) };

	private readonly ITimelineService _timelineService;
	private readonly IActivityReader _activityReader;

	public UntaggedTimeReports(ITimelineService timelineService, IActivityReader activityReader)
	{
		_timelineService = timelineService;
		_activityReader = activityReader;
	}

	public async Task<UntaggedTimeReportResult> GetAsync(GetUntaggedTimeQuery query, CancellationToken cancellationToken)
	{
		using (Profiler.Task("UntaggedTimeReports.GetAsync"))
		{
			var fromTime = query.FromDate.StartDateTime() + (TimeSpan)query.DayStartShift;
			var toTime = query.ToDate.AddDays(1).StartDateTime() + (TimeSpan)query.DayStartShift;
			var timelines = (await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false)).Where(a => a.OwnerId == query.UserId).ToArray();

			var active = await GetIntervalsAsync(timelines, ActiveSchemaNames, fromTime, toTime, cancellationToken).ConfigureAwait(false);
			var tagged = await GetIntervalsAsync(timelines, TaggedSchemaNames, fromTime, toTime, cancellationToken).ConfigureAwait(false);
			// Active intervals are joined first, so overlapping computer usage and application
			// activities do not give the same untagged time twice.
			var untagged = Join(active).SelectMany(a => Interval.Subtract(a.Start, a.End, tagged)).ToArray();
			return new UntaggedTimeReportResult(query.FromDate.StartDateTime(), untagged);
		}
	}

	private async Task<Interval<DateTime>[]> GetIntervalsAsync(Timeline[] timelines, string[] schemaNames, DateTime fromTime, DateTime toTime, CancellationToken cancellationToken)
	{
		var keys = timelines.Where(a => schemaNames.Contains(a.Schema.Type.Name)).Select(a => a.TimelineKey).ToArray();
		// A user with no timeline of these kinds gets no intervals, and no read is made.
		if (!keys.Any())
		{
			return Array.Empty<Interval<DateTime>>();
		}

		var batch = await _activityReader.GetBatchAsync(new GetActivitiesQuery.General(keys, fromTime, toTime), cancellationToken).ConfigureAwait(false);
		// Only activities whose IsActive is false are dropped; null counts as active.
		return batch.Activities.Values
			.Where(a => a.IsActive != false)
			.Select(a => Interval.Create(a.StartTime.DateTime < fromTime ? fromTime : a.StartTime.DateTime, a.EndTime.DateTime > toTime ? toTime : a.EndTime.DateTime))
			.Where(a => a.Start < a.End)
			.ToArray();
	}

	/// <summary>The intervals joined where they overlap or touch, in order.</summary>
	private static List<Interval<DateTime>> Join(IEnumerable<Interval<DateTime>> intervals)
	{
		var joined = new List<Interval<DateTime>>();
		foreach (var interval in intervals.OrderBy(a => a.Start))
		{
			// Touching intervals are joined too: 9:00–10:00 and 10:00–11:00 become 9:00–11:00. The
			// end only grows, so 9:00–12:00 followed by 10:00–11:00 stays 9:00–12:00.
			if (joined.Count > 0 && interval.Start <= joined[^1].End)
			{
				joined[^1] = joined[^1] with { End = interval.End > joined[^1].End ? interval.End : joined[^1].End };
			}
			else
			{
				joined.Add(interval);
			}
		}

		return joined;
	}
}

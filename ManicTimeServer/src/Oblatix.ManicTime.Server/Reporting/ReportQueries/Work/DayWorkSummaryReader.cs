/*
 * Computes day work summaries for each key's timelines. GetAsync filters and groups the timelines,
 * loads work settings for all owners in one call, and for each key builds a summary per date in
 * the query range from active intervals. GetJoinedTimesAsync reads activities of the chosen
 * schemas and merges them into ordered, non-overlapping intervals. SplitByDate cuts those
 * intervals into times of day per date, where a day begins at midnight plus the settings'
 * DayStartShift. With metadata, the untagged time per day comes from computer intervals minus tag
 * intervals.
 */
using Oblatix.ManicTime.Server.Controllers.WebSite.Personal.Dashboard;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Intervals;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Reporting;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport.ActivityReader;
using Oblatix.ManicTime.Shared.Time;
using Oblatix.ManicTime.Shared.Timelines;

namespace Oblatix.ManicTime.Server.Reporting.ReportQueries.Work;

/// <summary>
/// Reads the day work summaries of users from their published timelines: the active time is the time covered by the
/// active activities of the computer usage and applications timelines (away time, IsActive "false", left out), by the
/// activities of the tags timelines, or both, after the work time setting (<see cref="ActiveTimeSource"/>).
/// </summary>
public class DayWorkSummaryReader
{
	private static readonly string[] ComputerSchemaNames = { ReportGroupTypeMap.GetSchemaName(ReportGroupType.ComputerUsage), ReportGroupTypeMap.GetSchemaName(ReportGroupType.Application) };
	private static readonly string[] TagSchemaNames = { ReportGroupTypeMap.GetSchemaName(ReportGroupType.Tag), ReportGroupTypeMap.GetSchemaName(ReportGroupType.Category) };

	private readonly ITimelineService _timelineService;
	private readonly IActivityReader _activityReader;
	private readonly WorkSettingsParametersReader _workSettingsParametersReader;

	public DayWorkSummaryReader(ITimelineService timelineService, IActivityReader activityReader, WorkSettingsParametersReader workSettingsParametersReader)
	{
		_timelineService = timelineService;
		_activityReader = activityReader;
		_workSettingsParametersReader = workSettingsParametersReader;
	}

	/// <summary>The summaries of the first key the query finds timelines for (one user's); null when there is none.</summary>
	public async Task<DayWorkSummary[]?> GetSingleAsync<TKey>(DayWorkSummaryQuery<TKey> query, CancellationToken cancellationToken = default)
		where TKey : notnull
	{
		var result = await GetAsync(query, cancellationToken).ConfigureAwait(false);
		return result.Values.FirstOrDefault();
	}

	/// <summary>Every day of the query's range for each key that has timelines.</summary>
	public async Task<Dictionary<TKey, DayWorkSummary[]>> GetAsync<TKey>(DayWorkSummaryQuery<TKey> query, CancellationToken cancellationToken = default)
		where TKey : notnull
	{
		using (Profiler.Task("DayWorkSummaryReader.GetAsync"))
		{
			var timelinesByKey = (await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false))
				.Where(a => query.Filter(a))
				.GroupBy(query.KeySelector)
				.ToDictionary(a => a.Key, a => a.ToArray());

			// Owners are deduplicated so that settings for all keys load in one query.
			var userIds = timelinesByKey.Values.SelectMany(a => a).Select(a => a.OwnerId).Distinct().ToArray();
			var parameters = await _workSettingsParametersReader.GetByUserAsync(new WorkSettingsParametersQuery(userIds, query.From, query.To), cancellationToken).ConfigureAwait(false);
			var workSettingsByUserId = WorkSettings.CreateByUserId(parameters);

			var result = new Dictionary<TKey, DayWorkSummary[]>();
			foreach (var (key, timelines) in timelinesByKey)
			{
				// Settings come from the first timeline's owner; both key selectors in
				// DayWorkSummaryQuery put only one owner's timelines under a key.
				var settings = workSettingsByUserId[timelines[0].OwnerId];
				var activeTimesByDate = await GetActiveTimesByDateAsync(timelines, query.From, query.To, settings, cancellationToken).ConfigureAwait(false);
				var untaggedTimesByDate = query.WithMetadata
					? await GetUntaggedTimesByDateAsync(timelines, query.From, query.To, settings, cancellationToken).ConfigureAwait(false)
					: null;
				// Dates without intervals get an empty array, so every date has a summary. An
				// interval whose end equals its start counts as a whole day, because a piece
				// running to the next day's start has the same time of day at both ends.
				result[key] = query.From.Through(query.To)
					.Select(a => CreateSummary(a, activeTimesByDate.GetValueOrDefault(a) ?? Array.Empty<DayTimeInterval>(), settings, query.WithMetadata) with
					{
						UntaggedTime = untaggedTimesByDate == null ? null : (TimeSpanSeconds)(untaggedTimesByDate.GetValueOrDefault(a) ?? Array.Empty<DayTimeInterval>()).Sum(b => b.End == b.Start ? TimeOnlySeconds.SecondsPerDay : (long)(b.End - b.Start))
					})
					.ToArray();
			}

			return result;
		}
	}

	private static DayWorkSummary CreateSummary(DateOnly date, DayTimeInterval[] activeTimes, WorkSettings settings, bool withMetadata)
	{
		// Applies the same whole-day rule as for untagged time when summing.
		var activeTime = (TimeSpanSeconds)activeTimes.Sum(a => a.End == a.Start ? TimeOnlySeconds.SecondsPerDay : (long)(a.End - a.Start));
		// The summed gaps between adjacent active intervals, used as away time when work time
		// equals active time.
		var gaps = (TimeSpanSeconds)activeTimes.SelectWithPrevious((a, c) => (long)(c.Start - a.End)).Sum();

		TimeSpanSeconds workTime;
		TimeSpanSeconds awayTime;
		// For example, with activity from 09:00 to 12:00 and from 13:00 to 17:00, this branch
		// gives 8h of work and 1h away (8h minus 7h active). The other branch gives 7h of work and
		// the 1h gap as away time.
		if (settings.ActiveTimeSource == ActiveTimeSource.AverageStartEndTime)
		{
			// The work time runs from the first activity to the end of the last.
			workTime = activeTimes.Length == 0
				? TimeSpanSeconds.Zero
				: activeTimes[^1].End == activeTimes[0].Start ? new TimeSpanSeconds(TimeOnlySeconds.SecondsPerDay) : activeTimes[^1].End - activeTimes[0].Start;
			awayTime = workTime - activeTime;
		}
		else
		{
			workTime = activeTime;
			awayTime = gaps;
		}

		var leaveType = settings.Leaves.GetValueOrDefault(date);
		// A work day is a weekday with no leave and no matching work-free day; only work days
		// expect work time, and the leave type is reported only with metadata.
		var isWorkDay = !date.IsWeekend() && leaveType == null && settings.WorkFreeDays.All(a => a.Date != date);

		return new DayWorkSummary(
			date,
			workTime,
			isWorkDay ? settings.ExpectedWorkDayWorkTime : TimeSpanSeconds.Zero,
			awayTime,
			activeTimes,
			withMetadata ? leaveType : null)
		{
			ShouldBeAtWork = isWorkDay
		};
	}

	/// <summary>The active times of the timelines, joined, cut at the starts of the (shifted) days, by day.</summary>
	private async Task<Dictionary<DateOnly, DayTimeInterval[]>> GetActiveTimesByDateAsync(Timeline[] timelines, DateOnly from, DateOnly to, WorkSettings settings, CancellationToken cancellationToken)
	{
		// Any source other than Tags or Both uses the computer usage and application schemas.
		var schemaNames = settings.ActiveTimeSource switch
		{
			ActiveTimeSource.Tags => TagSchemaNames,
			ActiveTimeSource.Both => ComputerSchemaNames.Concat(TagSchemaNames).ToArray(),
			_ => ComputerSchemaNames
		};

		return SplitByDate(await GetJoinedTimesAsync(timelines, schemaNames, from, to, settings, cancellationToken).ConfigureAwait(false), settings);
	}

	/// <summary>The times active at the computer that no tag covers, by day.</summary>
	private async Task<Dictionary<DateOnly, DayTimeInterval[]>> GetUntaggedTimesByDateAsync(Timeline[] timelines, DateOnly from, DateOnly to, WorkSettings settings, CancellationToken cancellationToken)
	{
		// Both interval lists come ordered and non-overlapping, which the walk below needs.
		var computer = await GetJoinedTimesAsync(timelines, ComputerSchemaNames, from, to, settings, cancellationToken).ConfigureAwait(false);
		var tagged = await GetJoinedTimesAsync(timelines, TagSchemaNames, from, to, settings, cancellationToken).ConfigureAwait(false);
		var untagged = new List<Interval<DateTime>>();
		foreach (var interval in computer)
		{
			var start = interval.Start;
			// Walks the tags that overlap this computer interval, keeping the stretches before
			// each one. For example, computer time from 09:00 to 12:00 with tags from 10:00 to
			// 10:30 and from 11:00 to 13:00 leaves 09:00 to 10:00 and 10:30 to 11:00.
			foreach (var tag in tagged.Where(a => a.End > interval.Start && a.Start < interval.End))
			{
				if (tag.Start > start)
				{
					untagged.Add(Interval.Create(start, tag.Start));
				}

				// The cursor only moves forward, so a tag ending inside an earlier tag changes
				// nothing.
				start = tag.End > start ? tag.End : start;
			}

			if (start < interval.End)
			{
				untagged.Add(Interval.Create(start, interval.End));
			}
		}

		return SplitByDate(untagged, settings);
	}

	/// <summary>The active times of the timelines of the schemas in the range, joined into ordered intervals that don't overlap.</summary>
	private async Task<List<Interval<DateTime>>> GetJoinedTimesAsync(Timeline[] timelines, string[] schemaNames, DateOnly from, DateOnly to, WorkSettings settings, CancellationToken cancellationToken)
	{
		// Matches on the timeline schema's type name; if none of the timelines have these schemas,
		// no read is made.
		var keys = timelines.Where(a => schemaNames.Contains(a.Schema.Type.Name)).Select(a => a.TimelineKey).ToArray();
		if (keys.Length == 0)
		{
			return new List<Interval<DateTime>>();
		}

		TimeSpan shift = settings.DayStartShift;
		// The window runs from From at midnight plus the shift to the day after To at midnight
		// plus the shift. With a 4h shift and a single date D, it spans D 04:00 to D+1 04:00.
		var fromTime = from.ToDateTime(TimeOnly.MinValue) + shift;
		var toTime = to.AddDays(1).ToDateTime(TimeOnly.MinValue) + shift;
		var batch = await _activityReader.GetBatchAsync(new GetActivitiesQuery.General(keys, fromTime, toTime), cancellationToken).ConfigureAwait(false);

		var joined = new List<Interval<DateTime>>();
		// Only activities with IsActive false are dropped; activities with IsActive null are kept.
		// Times are clipped to the window, empty results are discarded, and the rest are sorted by
		// start.
		foreach (var interval in batch.Activities.Values
			.Where(a => a.IsActive != false)
			.Select(a => Interval.Create(a.StartTime.DateTime < fromTime ? fromTime : a.StartTime.DateTime, a.EndTime.DateTime > toTime ? toTime : a.EndTime.DateTime))
			.Where(a => a.Start < a.End)
			.OrderBy(a => a.Start))
		{
			// Intervals that overlap or touch are merged. For example, 09:00–10:00 and 09:30–11:00
			// become 09:00–11:00, and a following 11:00–12:00 extends that to 12:00.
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

	/// <summary>The intervals cut at the starts of the (shifted) days, by day.</summary>
	private static Dictionary<DateOnly, DayTimeInterval[]> SplitByDate(List<Interval<DateTime>> joined, WorkSettings settings)
	{
		TimeSpan shift = settings.DayStartShift;
		var parts = new List<(DateOnly Date, DayTimeInterval Interval)>();
		foreach (var interval in joined)
		{
			var start = interval.Start;
			while (start < interval.End)
			{
				// A moment belongs to the date of the moment minus the shift, so with a 4h shift,
				// 02:00 belongs to the previous date.
				var date = DateOnly.FromDateTime(start - shift);
				var dayEnd = date.AddDays(1).ToDateTime(TimeOnly.MinValue) + shift;
				// Cuts at the next day start. With no shift, 22:00 to 02:00 becomes a piece on
				// date D from 22:00 to midnight and a piece on date D+1 from 00:00 to 02:00.
				var end = interval.End < dayEnd ? interval.End : dayEnd;
				parts.Add((date, new DayTimeInterval(ToTimeOfDay(start), ToTimeOfDay(end))));
				start = end;
			}
		}

		return parts.GroupBy(a => a.Date).ToDictionary(a => a.Key, a => a.Select(c => c.Interval).ToArray());
	}

	/// <summary>
	/// Whole seconds since midnight; fractions of a second are truncated.
	/// </summary>
	private static TimeOnlySeconds ToTimeOfDay(DateTime time) => new((long)time.TimeOfDay.TotalSeconds);
}

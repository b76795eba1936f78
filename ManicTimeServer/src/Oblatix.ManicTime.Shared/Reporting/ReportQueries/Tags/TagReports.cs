/*
 * Builds the tag report by streaming the activities of the query's timelines between the window
 * bounds. It drops activities with no group list, those whose combination does not start with the
 * query's tags, and those that fail the label filter. Each remaining activity's seconds, split per
 * counted day by ReportTimeWindows, are added into one row per combination key, ignoring case.
 * Rows end sorted by total seconds, most first, then by key.
 */
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DayStartShifting;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport.ActivityReader;
using Oblatix.ManicTime.Shared.Tags;

namespace Oblatix.ManicTime.Shared.Reporting.ReportQueries.Tags;

/// <summary>
/// The tag report: the time of each tag combination on the tag timelines, in the days (shifted by the day start) and
/// hours a query asks for, in total and by day or week.
/// </summary>
public class TagReports
{
	private readonly IActivityReader _activityReader;
	private readonly GlobalAppSettings _globalAppSettings;

	public TagReports(IActivityReader activityReader, GlobalAppSettings globalAppSettings)
	{
		_activityReader = activityReader;
		_globalAppSettings = globalAppSettings;
	}

	public async Task<TagReportResult> GetAsync(GetTagsQuery query, CancellationToken cancellationToken)
	{
		using (Profiler.Task("TagReports.GetAsync"))
		{
			var settings = _globalAppSettings.GetSnapshot();
			TimeSpan dayStartShift = settings.GetDayStartShift();
			var firstDayOfWeek = settings.GetGeneralFirstDayOfWeek();

			var windows = new ReportTimeWindows(query.From, query.To, query.DaysOfWeek, query.HoursOfDay, dayStartShift);
			// For weekly totals a day maps to the first date of its week by the configured first
			// day of week, so all days of a week share one column. Otherwise the day itself is its
			// column.
			Date GetColumn(Date day) => query.TotalBy == TagReportTotalBy.Week ? day.StartDateTime().GetWeekFirstDate(firstDayOfWeek).ToDate() : day;
			// Distinct leaves one column per week. When the total is not by day or week there are
			// no columns, and each row holds only its total.
			var columns = query.TotalBy is TagReportTotalBy.Day or TagReportTotalBy.Week ? windows.Days.Select(GetColumn).Distinct().ToArray() : Array.Empty<Date>();
			var columnIndexes = columns.Select((a, i) => (a, i)).ToDictionary(a => a.a, a => a.i);

			var combinationTags = query.TagCombination?.GetAllSingleTagsInSingleCasingFromTagCombination();
			var timelineKeys = query.Query.Timelines.Select(a => a.TimelineKey).Distinct().ToArray();
			var rows = new Dictionary<string, (ActivityReportCommonGroupList Group, long[] Seconds)>(StringComparer.OrdinalIgnoreCase);
			var activitiesQuery = new GetActivitiesQuery.General(timelineKeys, windows.FromTime, windows.ToTime);
			await foreach (var activity in _activityReader.GetAsync(activitiesQuery, cancellationToken).ConfigureAwait(false))
			{
				var groupList = activity.GroupList;
				if (groupList == null || !StartsWith(groupList.Key, combinationTags) || (query.LabelFilter != null && !query.LabelFilter.IsSatisfiedBy(groupList.Key)))
				{
					continue;
				}

				foreach (var (day, seconds) in windows.GetSeconds(activity.StartTime.DateTime, activity.EndTime.DateTime))
				{
					if (!rows.TryGetValue(groupList.Key, out var row))
					{
						var color = TagUtil.GetColor(groupList.Color, groupList.Groups, a => a.Color, a => a.SkipColor);
						// Seconds[0] is the total and Seconds[i + 1] is column i, so the array has
						// one slot more than there are columns.
						row = (new ActivityReportCommonGroupList(groupList.Key, TagUtil.GetTagCombinationDisplayName(groupList.Name), color), new long[columns.Length + 1]);
						rows.Add(groupList.Key, row);
					}

					row.Seconds[0] += seconds;
					if (columns.Length > 0)
					{
						// GetSeconds yields only days in windows.Days, so the lookup always finds
						// the column. For example, with columns [week 1, week 2], a day of week 2
						// adds to Seconds[2].
						row.Seconds[columnIndexes[GetColumn(day)] + 1] += seconds;
					}
				}
			}

			var ordered = rows.Values.OrderByDescending(a => a.Seconds[0]).ThenBy(a => a.Group.Key, StringComparer.OrdinalIgnoreCase).ToArray();
			return new TagReportResult(ordered.Select(a => a.Group).ToArray(), ordered.Select(a => a.Seconds).ToArray(), columns);
		}
	}

	/// <summary>Whether the tag combination's first tags are those given (ignoring case); true when none are given.</summary>
	private static bool StartsWith(string tagCombination, string[]? tags)
	{
		if (tags == null || tags.Length == 0)
		{
			return true;
		}

		var combinationTags = tagCombination.GetAllSingleTagsInSingleCasingFromTagCombination();
		// Compares tags at the same positions. Tags [a, b] match a combination with tags [A, B,
		// c], but not [b, a] or [a].
		return combinationTags.Length >= tags.Length && tags.Select((a, i) => string.Equals(a, combinationTags[i], StringComparison.OrdinalIgnoreCase)).All(a => a);
	}
}

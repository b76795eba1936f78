/*
 * Ranks groups of activity by how much of their time falls inside a report's time windows.
 * GetReportAsync adds up each group's windowed seconds straight from the activities it reads.
 * GetCategoriesReportAsync first collects each group's intervals, then joins the intervals of all
 * the groups of a category so that overlapping time counts once. Both methods read activities
 * through ReadAsync within windows from CreateWindows, and both end in Create, which ranks and
 * pages the results and works out each one's share.
 */
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Categories;
using Oblatix.ManicTime.Shared.DayStartShifting;
using Oblatix.ManicTime.Shared.Intervals;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Reporting;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport.ActivityReader;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Usage;

/// <summary>The groups (applications, documents, categories) the most time went to, with their part of the time of all of them.</summary>
public class TopGroupsReportService
{
	private readonly AnalyticsService _analyticsService;
	private readonly IActivityReader _activityReader;
	private readonly ICategoryDatabase _categoryDatabase;
	private readonly GlobalAppSettings _globalAppSettings;

	public TopGroupsReportService(AnalyticsService analyticsService, IActivityReader activityReader, ICategoryDatabase categoryDatabase, GlobalAppSettings globalAppSettings)
	{
		_analyticsService = analyticsService;
		_activityReader = activityReader;
		_categoryDatabase = categoryDatabase;
		_globalAppSettings = globalAppSettings;
	}

	/// <summary>
	/// The groups of the timelines of the group types, by key, the most time first (away time left out), after the first
	/// <paramref name="skip"/>, at most <paramref name="maxResultCount"/>.
	/// </summary>
	public async Task<GroupReportViewModel[]> GetReportAsync(ReportGroupType[] groupTypes, int? teamId, string[]? userIds, Date from, Date to, DayOfWeek[]? daysOfWeek,
		int[]? hoursOfDay, int skip, int maxResultCount, CancellationToken cancellationToken)
	{
		using (Profiler.Task("TopGroupsReportService.GetReportAsync"))
		{
			var query = await _analyticsService.CreateReportQueryAsync(groupTypes, teamId, userIds, cancellationToken).ConfigureAwait(false);
			var windows = CreateWindows(from, to, daysOfWeek, hoursOfDay);
			var secondsByGroup = new Dictionary<string, (string Name, long Seconds)>();
			await foreach (var activity in ReadAsync(query.Timelines.Select(a => a.TimelineKey), windows, cancellationToken).ConfigureAwait(false))
			{
				// Only the seconds of the activity inside the windows count, so an activity wholly
				// outside the asked days or hours adds zero.
				var seconds = windows.GetSeconds(activity.StartTime.DateTime, activity.EndTime.DateTime).Sum(a => a.Seconds);
				// A group keeps the name of the first activity seen with its key. Overlapping
				// activities of one group on different timelines are added up, not joined.
				var group = secondsByGroup.GetValueOrDefault(activity.Group!.Key, (Name: activity.Group.Name, Seconds: 0L));
				secondsByGroup[activity.Group.Key] = (group.Name, group.Seconds + seconds);
			}

			return Create(secondsByGroup.Select(a => (a.Key, a.Value.Name, a.Value.Seconds)), skip, maxResultCount);
		}
	}

	/// <summary>
	/// The categories (server folders) by the time of the groups put in them (overlapping time counted once a category), the
	/// most time first, at most <paramref name="maxResultCount"/>; days of the week "1,2" and hours of the day "8,17" as the reports take them.
	/// </summary>
	public async Task<GroupReportViewModel[]> GetCategoriesReportAsync(string from, string to, int? teamId, string[]? userIds, int maxResultCount, string? daysOfWeek,
		string? hoursOfDay, CancellationToken cancellationToken)
	{
		using (Profiler.Task("TopGroupsReportService.GetCategoriesReportAsync"))
		{
			var categories = await _categoryDatabase.GetAllCategoriesAsync(cancellationToken).ConfigureAwait(false);
			var groupsByCategory = new Dictionary<string, CategoryGroup[]>();
			// The categories' groups are loaded one category at a time.
			foreach (var category in categories)
			{
				groupsByCategory[category.Name] = await _categoryDatabase.GetCategoryGroupsAsync(category.Name, cancellationToken).ConfigureAwait(false);
			}

			var timelineTypes = groupsByCategory.Values.SelectMany(a => a).Select(a => a.TimelineType).ToHashSet();
			// Only timelines whose schema is the timeline type of some category group are read.
			var timelines = (await _analyticsService.GetTimelinesAsync(teamId, userIds, cancellationToken).ConfigureAwait(false)).Where(a => timelineTypes.Contains(a.SchemaName)).ToArray();
			var schemaByTimeline = timelines.ToDictionary(a => a.TimelineKey, a => a.SchemaName);
			var windows = CreateWindows(from.ToDate(), to.ToDate(), AnalyticsService.ParseDaysOfWeek(daysOfWeek), AnalyticsService.ParseHoursOfDay(hoursOfDay));
			var intervalsByGroup = new Dictionary<CategoryGroupKey, List<Interval<DateTime>>>();
			await foreach (var activity in ReadAsync(timelines.Select(a => a.TimelineKey), windows, cancellationToken).ConfigureAwait(false))
			{
				// The key pairs the timeline's schema with the group's key hash, so it can be
				// matched against each category group's CategoryGroupKey.
				var key = new CategoryGroupKey(schemaByTimeline[activity.TimelineKey], activity.Group!.KeyHash);
				if (!intervalsByGroup.TryGetValue(key, out var intervals))
				{
					intervalsByGroup[key] = intervals = new List<Interval<DateTime>>();
				}

				intervals.Add(new Interval<DateTime>(activity.StartTime.DateTime, activity.EndTime.DateTime));
			}

			// For each category, the intervals of all its groups are joined before the windowed
			// seconds are summed. For example, groups active 09:00–10:00 and 09:30–10:30 give 5400
			// seconds, not 7200. The category name serves as both key and display name.
			var result = groupsByCategory.Select(a => (a.Key, a.Key, a.Value
				.Where(b => intervalsByGroup.ContainsKey(b.CategoryGroupKey))
				.SelectMany(b => intervalsByGroup[b.CategoryGroupKey])
				.JoinIntervals()
				.Sum(b => windows.GetSeconds(b.Start, b.End).Sum(c => c.Seconds))));
			return Create(result, 0, maxResultCount);
		}
	}

	private ReportTimeWindows CreateWindows(Date from, Date to, DayOfWeek[]? daysOfWeek, int[]? hoursOfDay)
	{
		// The day start shift comes from the current settings snapshot, so the windows follow the
		// day boundaries the settings set.
		return new ReportTimeWindows(from, to, daysOfWeek, hoursOfDay, _globalAppSettings.GetSnapshot().GetDayStartShift());
	}

	/// <summary>The activities of the timelines in the windows' time that have a group and are not away time.</summary>
	private IAsyncEnumerable<ActivityReportActivity> ReadAsync(IEnumerable<string> timelineKeys, ReportTimeWindows windows, CancellationToken cancellationToken)
	{
		// Distinct keeps a timeline listed twice from being read twice.
		var query = new GetActivitiesQuery.General(timelineKeys.Distinct().ToArray(), windows.FromTime, windows.ToTime);
		// An activity with IsActive unset counts as active; only one marked false is left out as
		// away time.
		return _activityReader.GetAsync(query, new GetActivitiesOptions { Filter = a => a.Group != null && a.IsActive != false }, cancellationToken);
	}

	private static GroupReportViewModel[] Create(IEnumerable<(string Key, string Name, long Seconds)> groups, int skip, int maxResultCount)
	{
		var withTime = groups.Where(a => a.Seconds > 0).ToArray();
		// The total is taken before skipping and taking, so each share is a part of all groups'
		// time, not of the page. For example, 3600, 1800 and 600 seconds give shares of 0.6, 0.3
		// and 0.1. With no time at all there are no items, so the zero total is never divided by.
		double total = withTime.Sum(a => a.Seconds);
		return withTime
			.OrderByDescending(a => a.Seconds)
			.Skip(skip)
			.Take(maxResultCount)
			.Select(a => new GroupReportViewModel { Key = a.Key, DisplayName = a.Name, TotalSeconds = a.Seconds, HourPercentage = a.Seconds / total })
			.ToArray();
	}
}

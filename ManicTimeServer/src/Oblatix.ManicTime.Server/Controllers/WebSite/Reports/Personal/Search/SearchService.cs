/*
 * Searches one user's activities and acts on the matches. FindAsync produces every match: it picks
 * the user's timelines by type and device, reads their activities in the query's range, keeps
 * those ending before MaxEndTime that hold the filter, and sorts them latest end first.
 * SearchAsync cuts that list into pages, while export, delete and tag clear the paging to act on
 * every match. Delete and tag first check that changing is not forbidden, then write while holding
 * a timeline lock.
 */
using Oblatix.ManicTime.Server.Controllers.WebSite.Shared;
using Oblatix.ManicTime.Server.DataExport;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.ServerTagging;
using Oblatix.ManicTime.Server.ServerTagging.Validation;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DataExport;
using Oblatix.ManicTime.Shared.DataExport.File;
using Oblatix.ManicTime.Shared.Databases.Timelines;
using Oblatix.ManicTime.Shared.Intervals;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport.ActivityReader;
using Oblatix.ManicTime.Shared.Tagging;
using Oblatix.ManicTime.Shared.Tags;
using Oblatix.ManicTime.Shared.Tags.Labels;
using Oblatix.ManicTime.Shared.TimelineEntities;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;
using Oblatix.ManicTime.Shared.Timelines.Diagnostics;
using Oblatix.ManicTime.Shared.Timelines.Locking;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Personal.Search;

/// <summary>Finds a user's activities (<see cref="SearchQuery"/>) and exports, deletes or tags what it finds.</summary>
public class SearchService
{
	private readonly ITimelineService _timelineService;
	private readonly IActivityReader _activityReader;
	private readonly TimelineEnvironmentDatabase _timelineEnvironmentDatabase;
	private readonly IUserDatabase _userDatabase;
	private readonly IAuthorizer _authorizer;
	private readonly ServerTagTimelineService _serverTagTimelineService;
	private readonly TimelineLockService _timelineLockService;
	private readonly IActivityReportDatabase _activityReportDatabase;
	private readonly TagService _tagService;
	private readonly ActivityService _activityService;
	private readonly ApprovedTagsService _approvedTagsService;
	private readonly FileDataExportService _fileDataExportService;
	private readonly GlobalAppSettings _globalAppSettings;

	public SearchService(ITimelineService timelineService, IActivityReader activityReader, TimelineEnvironmentDatabase timelineEnvironmentDatabase,
		IUserDatabase userDatabase, IAuthorizer authorizer, ServerTagTimelineService serverTagTimelineService, TimelineLockService timelineLockService,
		IActivityReportDatabase activityReportDatabase, TagService tagService, ActivityService activityService, ApprovedTagsService approvedTagsService,
		FileDataExportService fileDataExportService, GlobalAppSettings globalAppSettings)
	{
		_timelineService = timelineService;
		_activityReader = activityReader;
		_timelineEnvironmentDatabase = timelineEnvironmentDatabase;
		_userDatabase = userDatabase;
		_authorizer = authorizer;
		_serverTagTimelineService = serverTagTimelineService;
		_timelineLockService = timelineLockService;
		_activityReportDatabase = activityReportDatabase;
		_tagService = tagService;
		_activityService = activityService;
		_approvedTagsService = approvedTagsService;
		_fileDataExportService = fileDataExportService;
		_globalAppSettings = globalAppSettings;
	}

	/// <summary>A page of the activities found. The reports hold every published change at once, so there is no report to wait for.</summary>
	public async Task<SearchResult> SearchAsync(SearchQuery query, bool waitForReport, CancellationToken cancellationToken)
	{
		using (Profiler.Task("SearchService.SearchAsync"))
		{
			// Every match comes back sorted, latest end first, and the page is cut from that list
			// in memory.
			var found = await FindAsync(query, cancellationToken).ConfigureAwait(false);
			// No MaxCount means no paging, and a list no longer than MaxCount is a last page with
			// no next query.
			if (query.MaxCount == null || found.Length <= query.MaxCount)
			{
				return new SearchResult(found, null);
			}

			// A page ends with all the activities ending when its last one does, so the next page (ending before it) misses none.
			var lastEndTime = found[query.MaxCount.Value - 1].EndTime;
			// Equal end times sit together, so this keeps the first MaxCount plus the run sharing
			// the last end. Example: MaxCount 3 and ends 10:00, 9:30, 9:00, 9:00, 8:00 give a page
			// of four, and the next query (MaxEndTime 9:00) starts at 8:00.
			var page = found.TakeWhile((a, i) => i < query.MaxCount || a.EndTime == lastEndTime).ToArray();
			// When the page took every match there is no next query; otherwise the query is copied
			// with only MaxEndTime changed, so MaxCount stays.
			return new SearchResult(page, page.Length < found.Length ? query with { MaxEndTime = lastEndTime.DateTime } : null);
		}
	}

	/// <summary>The timeline types and devices of the user's timelines, and whether the user may change what is found.</summary>
	public async Task<(SearchOptionDto[], SearchOptionDto[], bool)> GetSearchParametersAsync(int userId, CancellationToken cancellationToken)
	{
		var timelines = await GetTimelinesAsync(userId, null, null, cancellationToken).ConfigureAwait(false);
		// One option per schema type name: the name is sent, and the group's first timeline gives
		// the shown name.
		var types = timelines
			.GroupBy(a => a.Schema.Type.Name)
			.Select(a => new SearchOptionDto(a.Key, TimelinesViewHelper.GetTimelineTypeName(a.First())))
			.OrderBy(a => a.Name)
			.ToArray();
		// Keyed by environment id, so ToDictionary throws if two environments share one.
		var environments = (await _timelineEnvironmentDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false)).ToDictionary(a => a.Environment.EnvironmentId);
		// Timelines without an environment id give no device; an id with no known environment
		// passes null to GetDeviceDisplayName.
		var devices = timelines
			.Where(a => a.EnvironmentId != null)
			.GroupBy(a => a.EnvironmentId)
			.Select(a => new SearchOptionDto(a.Key, a.First().GetDeviceDisplayName(environments.GetValueOrDefault(a.Key))))
			.OrderBy(a => a.Name)
			.ToArray();
		// Changing is allowed exactly when ModifyNotAllowed is not authorized, the same test
		// AssertMayChangeAsync makes.
		var canChange = !await _authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed, cancellationToken).ConfigureAwait(false);
		return (types, devices, canChange);
	}

	/// <summary>Writes every activity found to the file, a row each (start, end, hours, timeline type, name, group, notes) under a header.</summary>
	public async Task ExportAsync(SearchQuery query, ExportType exportType, string path, CancellationToken cancellationToken)
	{
		using (Profiler.Task("SearchService.ExportAsync"))
		{
			// Paging is cleared so the file holds every match, in FindAsync's order.
			var found = await FindAsync(query with { MaxCount = null, MaxEndTime = null }, cancellationToken).ConfigureAwait(false);
			var timelines = (await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false)).ToDictionary(a => a.TimelineKey);
			// Row 0 is the header and row n+1 holds found[n], with seven columns in header order.
			var table = new object?[found.Length + 1, 7];
			new object[] { "Start", "End", "Hours", "Timeline", "Name", "Group", "Notes" }.Each((a, i) => table[0, i] = a);
			for (var row = 0; row < found.Length; row++)
			{
				// The DTO gives the group name: the tag combination's display name when there is a
				// group list, else the group's name.
				var activity = SearchActivityDto.Create(found[row]);
				// Start and end are written as DateTime, not in the DTO's form; hours round to two
				// places, so 09:00 to 10:20 gives 1.33.
				var values = new object?[]
				{
					found[row].StartTime.DateTime, found[row].EndTime.DateTime, Math.Round((found[row].EndTime - found[row].StartTime).TotalHours, 2),
					TimelinesViewHelper.GetTimelineTypeName(timelines[activity.TimelineKey]), activity.Name, activity.GroupName, activity.Notes
				};
				values.Each((a, i) => table[row + 1, i] = a);
			}

			// File.Create replaces any file at path; the exporter, declared later, is disposed
			// before the stream it writes to.
			await using var stream = File.Create(path);
			using var exporter = await _fileDataExportService.OpenAsync(stream, exportType, _globalAppSettings.GetSnapshot().GetExportSettings(), true, cancellationToken)
				.ConfigureAwait(false);
			await exporter.WriteAllLinesAsync(table, true, cancellationToken).ConfigureAwait(false);
		}
	}

	/// <summary>Deletes every activity found, <paramref name="batchSize"/> a change-log upload.</summary>
	public async Task DeleteAllAsync(SearchQuery query, int batchSize, CancellationToken cancellationToken)
	{
		using (Profiler.Task("SearchService.DeleteAllAsync"))
		{
			// Checked before reading, so nothing is deleted when changing is forbidden.
			await AssertMayChangeAsync(cancellationToken).ConfigureAwait(false);
			var found = await FindAsync(query with { MaxCount = null, MaxEndTime = null }, cancellationToken).ConfigureAwait(false);
			// Grouped by timeline because each batch of changes goes to a single locked timeline.
			foreach (var timelineActivities in found.GroupBy(a => a.TimelineKey))
			{
				// Chunk gives arrays of at most batchSize, so 250 activities with batchSize 100
				// give 100, 100 and 50.
				foreach (var batch in timelineActivities.Chunk(batchSize))
				{
					// The lock is scoped to the loop body, so it is taken and released once per
					// batch rather than held over the whole delete.
					using var timelineLock = await _timelineLockService.LockAndGetTimelineForUpdateAsync(timelineActivities.Key, TimeSpan.FromSeconds(10), cancellationToken)
						.ConfigureAwait(false);
					await _activityService.AddChangesAsync(timelineLock.Timeline,
						batch.Select(a => new Change(null, ChangeType.Delete, ActivityValues.ActivityEntity, a.EntityId, null)).ToArray(), null, cancellationToken).ConfigureAwait(false);
				}
			}
		}
	}

	/// <summary>
	/// Tags the time of every activity found (of the one <paramref name="activityId"/> only, when given) on the user's server tag timeline:
	/// replacing the tags there (<see cref="TagMode.Overwrite"/>), beside them (<see cref="TagMode.DoubleTag"/>) or only where there are none
	/// (<see cref="TagMode.FillBlanks"/>).
	/// </summary>
	public async Task TagAllAs(SearchQuery query, int? activityId, string? notes, string tagCombination, bool isBillable, TagMode tagMode, CancellationToken cancellationToken)
	{
		using (Profiler.Task("SearchService.TagAllAs"))
		{
			await AssertMayChangeAsync(cancellationToken).ConfigureAwait(false);
			// The combination's name becomes its display key, which is split into single tags in
			// one casing.
			var tags = TagUtil.GetAllSingleTagsInSingleCasingFromTagCombination(TagUtil.GetTagCombinationDisplayKeyFromName(tagCombination));
			// Billable is added as a tag, so the approval check below covers it as well.
			if (isBillable)
			{
				tags = tags.Append(TagLabels.Billable).ToArray();
			}

			if (!(await _approvedTagsService.GetApprovedTagsContainerForCurrentUserAsync(cancellationToken).ConfigureAwait(false)).IsApproved(tags))
			{
				throw new OperationValidationException($"Tag combination '{tagCombination}' is not allowed.");
			}

			var found = await FindAsync(query with { MaxCount = null, MaxEndTime = null }, cancellationToken).ConfigureAwait(false);
			// When activityId is given, only that activity's time is tagged; the times are joined
			// by JoinIntervals first.
			var intervals = found
				.Where(a => activityId == null || a.ActivityId == activityId)
				.Select(a => Interval.Create(a.StartTime.DateTime, a.EndTime.DateTime))
				.JoinIntervals();
			// Nothing to tag: return before the tag timeline is created or locked.
			if (!intervals.Any())
			{
				return;
			}

			var user = (await _userDatabase.GetUsersAsync(cancellationToken, query.UserId).ConfigureAwait(false)).Single();
			var timeline = await _serverTagTimelineService.EnsureServerTagTimelineCreatedForUserAsync(user, cancellationToken).ConfigureAwait(false);
			using var timelineLock = await _timelineLockService.LockAndGetTimelineForUpdateAsync(timeline.TimelineKey, TimeSpan.FromSeconds(10), cancellationToken)
				.ConfigureAwait(false);
			// One read from the earliest start to the latest end covers every interval and the
			// gaps between them.
			var readQuery = new GetActivitiesQuery.General(new[] { timeline.TimelineKey }, intervals.Min(a => a.Start), intervals.Max(a => a.End));
			var batch = await _activityReader.GetBatchAsync(readQuery, cancellationToken).ConfigureAwait(false);
			// Only FillBlanks cuts out time already tagged; Overwrite and DoubleTag differ only in
			// keepTaggedTime below.
			if (tagMode == TagMode.FillBlanks)
			{
				var tagged = batch.Activities.Values.Select(a => Interval.Create(a.StartTime.DateTime, a.EndTime.DateTime)).ToArray();
				intervals = intervals.SelectMany(a => Interval.Subtract(a.Start, a.End, tagged)).ToList();
			}

			var timeIntervals = intervals.Select(a => ActivityTimeInterval.CreateValidOrNull(a.Start, a.End)).Where(a => a != null).Select(a => a!).ToArray();
			if (!timeIntervals.Any())
			{
				return;
			}

			var report = await _activityReportDatabase.GetReportAsync(timelineLock.Timeline.PublishKey, cancellationToken).ConfigureAwait(false);
			// keepTaggedTime is true only for DoubleTag, so existing tags stay beside the new
			// ones.
			await _tagService.SaveTagActivityAsync(timelineLock.Timeline, report, batch, null, TagUtil.GetDisplayKey(tags), notes, timeIntervals, null, cancellationToken,
				keepTaggedTime: tagMode == TagMode.DoubleTag).ConfigureAwait(false);
		}
	}

	/// <summary>
	/// Throws OperationValidationException when ModifyNotAllowed is authorized, since being granted
	/// that operation is what forbids changes.
	/// </summary>
	private async Task AssertMayChangeAsync(CancellationToken cancellationToken)
	{
		if (await _authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed, cancellationToken).ConfigureAwait(false))
		{
			throw new OperationValidationException("Modify not allowed.");
		}
	}

	/// <summary>All the activities found, the latest ending first.</summary>
	private async Task<ActivityReportActivity[]> FindAsync(SearchQuery query, CancellationToken cancellationToken)
	{
		// Type and device narrow the timelines, and empty values keep all of the user's.
		var timelines = await GetTimelinesAsync(query.UserId, query.TimelineType, query.Device, cancellationToken).ConfigureAwait(false);
		// With no timelines the reader is skipped and an empty array returned.
		if (!timelines.Any())
		{
			return Array.Empty<ActivityReportActivity>();
		}

		// The reader applies this per activity; the strict less-than on MaxEndTime makes a next
		// page skip everything ending at the previous page's last end.
		var options = GetActivitiesOptions.Default with
		{
			Filter = a => (query.MaxEndTime == null || a.EndTime.DateTime < query.MaxEndTime) && Matches(a, query.Filter)
		};
		var activities = await _activityReader.GetAsync(new GetActivitiesQuery.General(timelines.Select(a => a.TimelineKey).ToArray(), query.From, query.To), options, cancellationToken)
			.ToArrayAsync(cancellationToken).ConfigureAwait(false);
		// Descending end, then descending start, so ties on end stay together, which SearchAsync's
		// page cut relies on.
		return activities.OrderByDescending(a => a.EndTime).ThenByDescending(a => a.StartTime).ToArray();
	}

	/// <summary>Whether the activity's name, group (tags) or notes hold the filter, ignoring case; every activity matches an empty filter.</summary>
	private static bool Matches(ActivityReportActivity activity, string? filter)
	{
		if (string.IsNullOrWhiteSpace(filter))
		{
			return true;
		}

		// Both the group's and the group list's names are searched, and null texts are skipped.
		var texts = new[] { activity.Name, activity.Group?.Name, activity.GroupList?.Name, activity.Notes };
		// The filter is trimmed before matching, so ' abc ' finds 'xABCy'.
		return texts.Any(a => a != null && a.Contains(filter.Trim(), StringComparison.OrdinalIgnoreCase));
	}

	/// <summary>The user's timelines of the type and device given (any, when empty).</summary>
	private async Task<Timeline[]> GetTimelinesAsync(int userId, string? timelineType, string? device, CancellationToken cancellationToken)
	{
		// All timelines are loaded and filtered in memory; the owner must be the user, and an
		// empty type or device matches any.
		return (await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false))
			.Where(a => a.OwnerId == userId
				&& (string.IsNullOrEmpty(timelineType) || a.Schema.Type.Name == timelineType)
				&& (string.IsNullOrEmpty(device) || a.EnvironmentId == device))
			.ToArray();
	}
}

using Oblatix.ManicTime.Shared.Databases.Timelines;
using Oblatix.ManicTime.Shared.Intervals;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport.ActivityReader;
using Oblatix.ManicTime.Shared.SystemInformation;
using Oblatix.ManicTime.Shared.Tags;
using Oblatix.ManicTime.Shared.TimelineEntities;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;

namespace Oblatix.ManicTime.Shared.Tagging;

/// <summary>
/// Tags time on a tags timeline through its change log: a tag activity is an Activity entity whose GroupListId is a
/// GroupList entity (the tag combination) of Group entities (the tags) (<see cref="ActivityValues"/>).
/// </summary>
public class TagService
{
	private readonly ActivityService _activityService;
	private readonly IActivityReader _activityReader;

	public TagService(ActivityService activityService, IActivityReader activityReader)
	{
		_activityService = activityService;
		_activityReader = activityReader;
	}

	/// <summary>
	/// Tags the intervals with the tag combination and notes: the time they cover is taken from the tag activities there
	/// (cut out of them, unless <paramref name="keepTaggedTime"/>), and a tag activity is created for each. With <paramref name="activityId"/>, that tag activity is
	/// replaced (in its own time when no interval is given). Returns the activities of <paramref name="readResult"/>'s range after it.
	/// </summary>
	public async Task<SaveTagActivityResult> SaveTagActivityAsync(Timeline timeline, TimelineActivityReport? report, ActivitiesBatch readResult, int? activityId,
		string tagCombination, string? notes, ActivityTimeInterval[] intervals, SystemEnvironment? environment, CancellationToken cancellationToken = default,
		bool keepTaggedTime = false)
	{
		using (Profiler.Task("TagService.SaveTagActivityAsync"))
		{
			var changes = new List<Change>();
			// Null intervals are skipped. Cuts are in local time.
			var cuts = intervals.Where(a => a != null).Select(a => Interval.Create(a.StartLocal, a.EndLocal)).ToList();
			// Only a general query can be tagged; any other kind throws InvalidCastException here.
			var query = (GetActivitiesQuery.General)readResult.Query;
			// Only activities in the range that was read are cut or found by activityId.
			var activities = await _activityService.GetActivitiesAsync(timeline.TimelineKey, query.FromTime, query.ToTime, cancellationToken).ConfigureAwait(false);
			if (activityId != null)
			{
				// An activity outside the range read gives NotFoundException even if it exists
				// elsewhere.
				var activity = activities.SingleOrDefault(a => a.ActivityId == activityId)
					?? throw new NotFoundException($"Activity {activityId} does not exist.");
				changes.Add(new Change(null, ChangeType.Delete, ActivityValues.ActivityEntity, activity.EntityId, null));
				// It is removed so the cut below does not also change the activity being deleted.
				activities = activities.Where(a => a != activity).ToArray();
				if (!cuts.Any())
				{
					// With no intervals, the new tag takes the replaced activity's own time.
					cuts.Add(Interval.Create(activity.StartTime, activity.EndTime));
				}
			}

			if (!keepTaggedTime)
			{
				// Tag activities overlapping the cuts are trimmed. With keepTaggedTime they stay,
				// and the new ones overlap them.
				changes.AddRange(ActivityService.CreateCutChanges(activities, cuts.ToArray()));
			}

			// The group and group list creates come before the activity creates that refer to
			// them.
			var groupListEntityId = AddGroupListChanges(report, tagCombination, changes);
			foreach (var cut in cuts)
			{
				// One tag activity is created per cut, and empty notes are stored as null. With no
				// cuts nothing is created here, though the group list changes are still written.
				changes.Add(new Change(null, ChangeType.Create, ActivityValues.ActivityEntity, NewEntityId(), new EntityValues(new Dictionary<string, string?>
				{
					[ActivityValues.StartTime] = ActivityValues.FormatTime(cut.Start),
					[ActivityValues.EndTime] = ActivityValues.FormatTime(cut.End),
					[ActivityValues.GroupListId] = groupListEntityId,
					[ActivityValues.Notes] = string.IsNullOrEmpty(notes) ? null : notes
				})));
			}

			await _activityService.AddChangesAsync(timeline, changes.ToArray(), environment, cancellationToken).ConfigureAwait(false);
			// The range is read again after the changes, so the result holds them.
			return new SaveTagActivityResult(await _activityReader.GetBatchAsync(readResult.Query, cancellationToken).ConfigureAwait(false));
		}
	}

	/// <summary>Deletes the tag activity.</summary>
	public async Task DeleteTagActivityAsync(Timeline timeline, TimelineActivityReport? report, int activityId, SystemEnvironment? environment, CancellationToken cancellationToken)
	{
		using (Profiler.Task("TagService.DeleteTagActivityAsync"))
		{
			// The whole timeline is searched because only the id is known.
			var activity = (await _activityService.GetActivitiesAsync(timeline.TimelineKey, DateTime.MinValue, DateTime.MaxValue, cancellationToken).ConfigureAwait(false))
				.SingleOrDefault(a => a.ActivityId == activityId)
				?? throw new NotFoundException($"Activity {activityId} does not exist.");
			await _activityService.AddChangesAsync(timeline, new[] { new Change(null, ChangeType.Delete, ActivityValues.ActivityEntity, activity.EntityId, null) },
				environment, cancellationToken).ConfigureAwait(false);
		}
	}

	/// <summary>The entity id of the tag combination's group list, adding the changes that create it and its tags where the timeline lacks them.</summary>
	private static string AddGroupListChanges(TimelineActivityReport? report, string tagCombination, List<Change> changes)
	{
		// For example, "Design, :billable, design" gives ["Design", ":billable"] and the key
		// "Design, :billable".
		var tags = tagCombination.GetAllSingleTagsInSingleCasingFromTagCombination();
		var key = tags.GetDisplayKey();
		// The match ignores case, so an existing "design, :billable" list is reused. With no
		// report, new groups and a new list are always created.
		var groupList = report?.GroupLists.Values.FirstOrDefault(a => string.Equals(a.Key, key, StringComparison.OrdinalIgnoreCase));
		if (groupList != null)
		{
			return groupList.EntityId;
		}

		var groupEntityIds = tags.Select(tag =>
		{
			// A tag reuses a group of the same name in any casing; otherwise a group is created
			// with the tag's own casing.
			var group = report?.Groups.Values.FirstOrDefault(a => string.Equals(a.Key, tag, StringComparison.OrdinalIgnoreCase));
			if (group != null)
			{
				return group.EntityId;
			}

			var entityId = NewEntityId();
			changes.Add(new Change(null, ChangeType.Create, ActivityValues.GroupEntity, entityId, new EntityValues(new Dictionary<string, string?> { [ActivityValues.Name] = tag })));
			return entityId;
		}).ToArray();

		var groupListEntityId = NewEntityId();
		changes.Add(new Change(null, ChangeType.Create, ActivityValues.GroupListEntity, groupListEntityId,
			new EntityValues(new Dictionary<string, string?> { [ActivityValues.GroupIds] = string.Join(",", groupEntityIds) })));
		return groupListEntityId;
	}

	private static string NewEntityId()
	{
		// "N" gives 32 hex digits without hyphens.
		return Guid.NewGuid().ToString("N");
	}
}

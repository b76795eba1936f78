using LinqToDB;
using LinqToDB.Async;
using Newtonsoft.Json;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Shared.Databases.Timelines;
using Oblatix.ManicTime.Shared.Intervals;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.SystemInformation;
using Oblatix.ManicTime.Shared.Time;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;

namespace Oblatix.ManicTime.Shared.TimelineEntities;

/// <summary>Changes the activities of a timeline through its change log (<see cref="ITimelineService.AddChangesAsync"/>).</summary>
public class ActivityService
{
	/// <summary>
	/// The most stored changes read back after adding.
	/// </summary>
	private const int MaxChangeCount = 100000;

	private readonly ITimelineService _timelineService;

	public ActivityService(ITimelineService timelineService)
	{
		_timelineService = timelineService;
	}

	/// <summary>
	/// Cuts the selections out of the timeline's activities: an activity inside one is deleted, one reaching into one is
	/// shortened, one a selection splits is shortened and its rest created as a new activity. Returns the timeline after
	/// the changes and the changes as stored, with their change ids.
	/// </summary>
	public async Task<(Timeline, Change[])> DeleteActivitiesAsync(Timeline timeline, Interval<DateTimeSeconds>[] selections, CancellationToken cancellationToken)
	{
		using (Profiler.Task("ActivityService.DeleteActivitiesAsync"))
		{
			// Each activity is cut by every selection at once, so one that spans several
			// selections is split in a single pass.
			var cuts = selections.Select(a => Interval.Create(a.Start.Value, a.End.Value)).ToArray();
			var changes = new List<Change>();
			foreach (var cut in cuts)
			{
				// All activities are read from the database before any change is added, so every
				// read sees the timeline as it was.
				var activities = await GetActivitiesAsync(timeline.TimelineKey, cut.Start, cut.End, cancellationToken).ConfigureAwait(false);
				// An activity that overlaps several selections is found again for each of them.
				// The entity id check keeps only its first set of changes, which already subtracts
				// every cut.
				changes.AddRange(CreateCutChanges(activities.Where(a => changes.All(b => b.EntityId != a.EntityId)), cuts));
			}

			return await AddChangesAsync(timeline, changes.ToArray(), null, cancellationToken).ConfigureAwait(false);
		}
	}

	/// <summary>The timeline's activities that run between the two local times, by start time.</summary>
	public async Task<ActivityEntity[]> GetActivitiesAsync(string timelineKey, DateTime fromTime, DateTime toTime, CancellationToken cancellationToken)
	{
		// The overlap is strict: an activity that ends exactly at fromTime, or starts exactly at
		// toTime, is not returned. Deleted activities are skipped.
		var rows = await Platform.Current.OnDatabaseContextAsync(a =>
			(from activity in a.DataConnectionAdapter.Activities
				join timelineDao in a.DataConnectionAdapter.Timelines on activity.TimelineId equals timelineDao.TimelineId
				where timelineDao.TimelineKey == timelineKey && activity.EntityType == ActivityValues.ActivityEntity && !activity.Deleted
					&& activity.StartTime < toTime && activity.EndTime > fromTime
				orderby activity.StartTime
				select activity).ToArrayAsync(cancellationToken)).ConfigureAwait(false);
		// Both times are taken as set. Null values become an empty dictionary.
		return rows.Select(a => new ActivityEntity(a.ActivityId, a.EntityId, a.StartTime!.Value, a.EndTime!.Value,
			a.Values == null ? new Dictionary<string, string?>() : JsonConvert.DeserializeObject<Dictionary<string, string?>>(a.Values)!)).ToArray();
	}

	/// <summary>The changes that cut the intervals out of the activities: deletes, shortenings, and new activities for split-off rests.</summary>
	public static IEnumerable<Change> CreateCutChanges(IEnumerable<ActivityEntity> activities, Interval<DateTime>[] cuts)
	{
		foreach (var activity in activities)
		{
			var parts = Interval.Subtract(activity.StartTime, activity.EndTime, cuts);
			// An activity that the cuts leave whole gets no change.
			if (parts.Count == 1 && parts[0].Start == activity.StartTime && parts[0].End == activity.EndTime)
			{
				continue;
			}

			if (parts.Count == 0)
			{
				yield return new Change(null, ChangeType.Delete, ActivityValues.ActivityEntity, activity.EntityId, null);
				continue;
			}

			// The first remaining part keeps the entity id, and its update carries only the new
			// times.
			yield return new Change(null, ChangeType.Update, ActivityValues.ActivityEntity, activity.EntityId, new EntityValues(new Dictionary<string, string?>
			{
				[ActivityValues.StartTime] = ActivityValues.FormatTime(parts[0].Start),
				[ActivityValues.EndTime] = ActivityValues.FormatTime(parts[0].End)
			}));
			foreach (var part in parts.Skip(1))
			{
				// Each further part copies all the original values with its own times, under a new
				// id of 32 hex digits without dashes.
				var values = activity.Values.ToDictionary(a => a.Key, a => a.Value);
				values[ActivityValues.StartTime] = ActivityValues.FormatTime(part.Start);
				values[ActivityValues.EndTime] = ActivityValues.FormatTime(part.End);
				yield return new Change(null, ChangeType.Create, ActivityValues.ActivityEntity, Guid.NewGuid().ToString("N"), new EntityValues(values));
			}
		}
	}

	/// <summary>Adds the changes to the timeline's change log; returns the timeline after them and the changes as stored, with their change ids.</summary>
	public async Task<(Timeline, Change[])> AddChangesAsync(Timeline timeline, Change[] changes, SystemEnvironment? environment, CancellationToken cancellationToken)
	{
		// With no changes, the timeline service is not called.
		if (!changes.Any())
		{
			return (timeline, Array.Empty<Change>());
		}

		// Taken before adding, so the read-back starts after it and includes the changes just
		// stored, up to MaxChangeCount.
		var lastChangeId = timeline.GetLastChangeId();
		var updated = await _timelineService.AddChangesAsync(timeline, changes, null, environment, false, cancellationToken).ConfigureAwait(false);
		var stored = await _timelineService.GetNewPublicChangesAsync(timeline.TimelineKey, lastChangeId, MaxChangeCount, cancellationToken).ConfigureAwait(false);
		return (updated, stored.Changes);
	}
}

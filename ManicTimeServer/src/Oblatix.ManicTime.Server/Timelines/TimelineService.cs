/*
 * Reads, creates, deletes and changes timelines and their change logs in the database, running
 * each set of queries inside Platform.Current.OnDatabaseContextAsync. Reads go through
 * QueryTimelines, which pairs each timeline row with the ChangeId of its active revision, and
 * CreateTimeline turns that pair into a Timeline. AddChangesAsync and SetPropertyUpdatesAsync go
 * through UpdateTimelineAsync, which loads the timeline row, lets the caller change it, advances
 * its Timestamp and saves it in one transaction. Entity values and timeline properties are kept as
 * JSON text and converted by the Serialize and Deserialize helpers. The methods that return a
 * timeline read it again after their commit.
 */
using System.ComponentModel.DataAnnotations;
using System.Data;
using LinqToDB;
using LinqToDB.Async;
using Newtonsoft.Json;
using Oblatix.ManicTime.Server.Data.Dao;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Databases.Timelines;
using Oblatix.ManicTime.Shared.Json;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.SystemInformation;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;
using Oblatix.ManicTime.Shared.Timelines.Diagnostics;
using Oblatix.ManicTime.Shared.Timelines.Schema;

namespace Oblatix.ManicTime.Server.Timelines;

/// <summary>
/// The timelines of the Timelines table and their change logs: an entity of a change log is an Activities row holding
/// its values after its last change, each change an ActivityRevisions row; a timeline's ActiveActivityRevisionId is its last change.
/// </summary>
public class TimelineService : ITimelineService
{
	/// <summary>
	/// Used to save an environment before a timeline row refers to it by EnvironmentId.
	/// </summary>
	private readonly TimelineEnvironmentDatabase _timelineEnvironmentDatabase;

	public TimelineService(TimelineEnvironmentDatabase timelineEnvironmentDatabase)
	{
		_timelineEnvironmentDatabase = timelineEnvironmentDatabase;
	}

	public async Task<Timeline[]> GetTimelinesAsync(CancellationToken cancellationToken = default)
	{
		using (Profiler.Task("TimelineService.GetTimelinesAsync"))
		{
			// Every timeline is read in one query, each with the ChangeId of its last change.
			var rows = await Platform.Current.OnDatabaseContextAsync(a => QueryTimelines(a.DataConnectionAdapter)
				.ToArrayAsync(cancellationToken)).ConfigureAwait(false);
			return rows.Select(CreateTimeline).ToArray();
		}
	}

	public async Task<Timeline?> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken = default)
	{
		using (Profiler.Task("TimelineService.GetTimelineAsync"))
		{
			// Null when no timeline has that key, which is matched exactly.
			var row = await Platform.Current.OnDatabaseContextAsync(a => QueryTimelines(a.DataConnectionAdapter)
				.FirstOrDefaultAsync(b => b.Timeline.TimelineKey == timelineKey, cancellationToken)).ConfigureAwait(false);
			return row == null ? null : CreateTimeline(row);
		}
	}

	public async Task<Timeline> CreateTimelineAsync(CreateTimeline createTimeline, CancellationToken cancellationToken = default)
	{
		using (Profiler.Task("TimelineService.CreateTimelineAsync"))
		{
			// The home environment is saved before, and outside, the transaction that inserts the
			// timeline.
			if (createTimeline.HomeEnvironment != null)
			{
				await _timelineEnvironmentDatabase.SaveAsync(createTimeline.HomeEnvironment, cancellationToken).ConfigureAwait(false);
			}

			await Platform.Current.OnDatabaseContextAsync(async a =>
			{
				var db = a.DataConnectionAdapter;
				await using var transaction = await db.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
				// The key check and the insert share one transaction. A key that is already taken
				// throws DBConcurrencyException before anything is inserted.
				if (await db.Timelines.AnyAsync(b => b.TimelineKey == createTimeline.TimelineKey, cancellationToken).ConfigureAwait(false))
				{
					throw new DBConcurrencyException($"Timeline '{createTimeline.TimelineKey}' already exists.");
				}

				// A missing PublishKey gets a new GUID, missing properties are stored as an empty
				// JSON array and a missing source as null. The timestamp is what Next gives with
				// no earlier value, the same way the first change in AddChangesAsync gets its id.
				await db.InsertAsync(new TimelineDao
				{
					TimelineKey = createTimeline.TimelineKey,
					PublishKey = createTimeline.PublishKey ?? Guid.NewGuid().ToString(),
					UserId = createTimeline.OwnerId,
					EnvironmentId = createTimeline.HomeEnvironment?.EnvironmentId,
					Name = createTimeline.Name,
					SchemaName = createTimeline.Schema.Type.Name,
					Properties = SerializeProperties(createTimeline.Properties ?? Array.Empty<TimelineProperty>()),
					Source = createTimeline.Source == null ? null : JsonConvert.SerializeObject(createTimeline.Source, JsonSettings.Default),
					Timestamp = ((RandomSequence?)null).Next().Value,
					CreatedUtcTime = Clock.DateTimeUtcNow()
				}, token: cancellationToken).ConfigureAwait(false);
				await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
			}, forceNonReadOnlyContext: true).ConfigureAwait(false);

			// Written only after the commit, so a duplicate key logs nothing.
			ApplicationLog.WriteInfo($"Timeline '{createTimeline.TimelineKey}' ({createTimeline.Schema.Type.Name}) of user {createTimeline.OwnerId} created by environment {createTimeline.CreatedByEnvironment?.ToJson()}.");
			// Reading back gives the stored row with its LastChangeId, which is null for a
			// timeline with no changes. The null-forgiving operator relies on the row just
			// committed.
			return (await GetTimelineAsync(createTimeline.TimelineKey, cancellationToken).ConfigureAwait(false))!;
		}
	}

	public async Task DeleteTimelineAsync(string timelineKey, string reason, SystemEnvironment? environment, CancellationToken cancellationToken = default)
	{
		using (Profiler.Task("TimelineService.DeleteTimelineAsync"))
		{
			var deleted = await Platform.Current.OnDatabaseContextAsync(async a =>
			{
				var db = a.DataConnectionAdapter;
				await using var transaction = await db.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
				// The id is read as int? so that an unknown key gives null. The method then
				// returns false without deleting or logging.
				var timelineId = await db.Timelines.Where(b => b.TimelineKey == timelineKey).Select(b => (int?)b.TimelineId)
					.FirstOrDefaultAsync(cancellationToken).ConfigureAwait(false);
				if (timelineId == null)
				{
					return false;
				}

				// activityIds and leaveIntervalIds are queries, not lists. Each delete below runs
				// them as subqueries at that moment. The revision deletes must therefore come
				// before the deletes of their activities and leave intervals; otherwise the
				// subqueries would find no ids and the revisions would remain.
				var activityIds = db.Activities.Where(b => b.TimelineId == timelineId).Select(b => b.ActivityId);
				var leaveIntervalIds = db.LeaveIntervals.Where(b => b.TimelineId == timelineId).Select(b => b.LeaveIntervalId);
				await db.ActivityRevisions.Where(b => activityIds.Contains(b.ActivityId)).DeleteAsync(cancellationToken).ConfigureAwait(false);
				await db.Activities.Where(b => b.TimelineId == timelineId).DeleteAsync(cancellationToken).ConfigureAwait(false);
				await db.LeaveIntervalRevisions.Where(b => leaveIntervalIds.Contains(b.LeaveIntervalId)).DeleteAsync(cancellationToken).ConfigureAwait(false);
				await db.LeaveIntervals.Where(b => b.TimelineId == timelineId).DeleteAsync(cancellationToken).ConfigureAwait(false);
				await db.TimelineIntervals.Where(b => b.TimelineId == timelineId).DeleteAsync(cancellationToken).ConfigureAwait(false);
				await db.Issues.Where(b => b.TimelineId == timelineId).DeleteAsync(cancellationToken).ConfigureAwait(false);
				// The timeline row goes last, after every row that carries its TimelineId.
				await db.Timelines.Where(b => b.TimelineId == timelineId).DeleteAsync(cancellationToken).ConfigureAwait(false);
				await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
				return true;
			}, forceNonReadOnlyContext: true).ConfigureAwait(false);

			// Logged only when a timeline with that key was found.
			if (deleted)
			{
				ApplicationLog.WriteInfo($"Timeline '{timelineKey}' deleted ({reason}) by environment {environment?.ToJson()}.");
			}
		}
	}

	public async Task<TimelineChanges> GetNewPublicChangesAsync(string timelineKey, RandomSequence? afterChangeId, int maxChangeCount, CancellationToken cancellationToken = default)
	{
		using (Profiler.Task("TimelineService.GetNewPublicChangesAsync"))
		{
			// The timeline is looked up first, so an unknown key throws TimelineNotFoundException
			// instead of giving an empty change list.
			var timeline = await GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false)
				?? throw new TimelineNotFoundException(timelineKey);

			var changes = await Platform.Current.OnDatabaseContextAsync(async a =>
			{
				var db = a.DataConnectionAdapter;
				var query = from revision in db.ActivityRevisions
					join activity in db.Activities on revision.ActivityId equals activity.ActivityId
					join timelineDao in db.Timelines on activity.TimelineId equals timelineDao.TimelineId
					where timelineDao.TimelineKey == timelineKey
					select new { Revision = revision, Activity = activity };
				if (afterChangeId != null)
				{
					// An afterChangeId that is not the ChangeId of one of this timeline's
					// revisions throws DBConcurrencyException. A null afterChangeId reads from the
					// start of the log.
					if (!await query.AnyAsync(b => b.Revision.ChangeId == afterChangeId.Value, cancellationToken).ConfigureAwait(false))
					{
						throw new DBConcurrencyException($"Change '{afterChangeId.Format()}' is not in the change log of timeline '{timelineKey}'.");
					}

					query = query.Where(b => b.Revision.ChangeId > afterChangeId.Value);
				}

				// Changes come in ChangeId order, at most maxChangeCount of them. For example,
				// with ChangeIds 10, 20 and 30 in the log, afterChangeId 10 and maxChangeCount 1
				// return only the change with 20.
				var rows = await query.OrderBy(b => b.Revision.ChangeId).Take(maxChangeCount).ToArrayAsync(cancellationToken).ConfigureAwait(false);
				// Each change carries the values stored with its revision, which for an update are
				// only the values that update sent. Its entity type and id come from the activity.
				return rows.Select(b => new Change(new RandomSequence(b.Revision.ChangeId), b.Revision.ChangeType, b.Activity.EntityType, b.Activity.EntityId,
					DeserializeValues(b.Revision.Values))).ToArray();
			}).ConfigureAwait(false);

			return new TimelineChanges(timeline, changes);
		}
	}

	public async Task<Timeline> AddChangesAsync(Timeline timeline, Change[] changes, TimelinePropertyUpdates? propertyUpdates, SystemEnvironment? environment, bool isAdmin, CancellationToken cancellationToken = default)
	{
		using (Profiler.Task("TimelineService.AddChangesAsync"))
		{
			// The timeline moves to the caller's environment only when an admin call names one.
			// That environment is saved first so the timeline row can refer to it.
			var moveToEnvironment = isAdmin && environment != null;
			if (moveToEnvironment)
			{
				await _timelineEnvironmentDatabase.SaveAsync(environment!, cancellationToken).ConfigureAwait(false);
			}

			await UpdateTimelineAsync(timeline.TimelineKey, async (db, dao) =>
			{
				// Change ids continue from the ChangeId of the active revision. A timeline with no
				// changes starts from null.
				var changeId = dao.ActiveActivityRevisionId == null
					? null
					: new RandomSequence(await db.ActivityRevisions.Where(b => b.ActivityRevisionId == dao.ActiveActivityRevisionId)
						.Select(b => b.ChangeId).FirstAsync(cancellationToken).ConfigureAwait(false));
				foreach (var change in changes)
				{
					var activity = await db.Activities
						.FirstOrDefaultAsync(b => b.TimelineId == dao.TimelineId && b.EntityType == change.EntityType && b.EntityId == change.EntityId, cancellationToken)
						.ConfigureAwait(false);
					// A row marked Deleted counts as missing. Create on an existing entity throws
					// ValidationException, and so does Update or Delete on a missing one. The
					// throw comes before the transaction's commit, so none of the batch is
					// committed. A Create on a row with Deleted true passes and reuses that row.
					var exists = activity is { Deleted: false };
					if (exists == (change.ChangeType == ChangeType.Create))
					{
						throw new ValidationException(exists
							? $"{change.EntityType} '{change.EntityId}' already exists."
							: $"{change.EntityType} '{change.EntityId}' does not exist.");
					}

					// A new entity's row is inserted at once so that its ActivityId exists for the
					// revision below. Its values are set by the update that follows.
					if (activity == null)
					{
						activity = new ActivityDao { TimelineId = dao.TimelineId, EntityType = change.EntityType, EntityId = change.EntityId };
						activity.ActivityId = await db.InsertWithInt32IdentityAsync(activity, token: cancellationToken).ConfigureAwait(false);
					}

					switch (change.ChangeType)
					{
						case ChangeType.Create:
							activity.Values = SerializeValues(change.Values?.Values);
							activity.Deleted = false;
							break;

						case ChangeType.Update:
							// An update merges into the stored values: keys it sends replace or
							// add, and other keys stay. For example, stored {a:1, b:2} with update
							// {b:3, c:null} gives {a:1, b:3, c:null}. A row with no values starts
							// from an empty dictionary.
							var values = DeserializeValues(activity.Values)?.Values.ToDictionary(b => b.Key, b => b.Value) ?? new Dictionary<string, string?>();
							foreach (var value in change.Values?.Values ?? new Dictionary<string, string?>())
							{
								values[value.Key] = value.Value;
							}

							activity.Values = SerializeValues(values);
							break;

						case ChangeType.Delete:
							// A delete only marks the row and keeps its values.
							activity.Deleted = true;
							break;
					}

					// Start and end times are read again from the row's values after every change,
					// so the columns match the JSON.
					var activityValues = DeserializeValues(activity.Values);
					activity.StartTime = ActivityValues.GetTime(activityValues, ActivityValues.StartTime);
					activity.EndTime = ActivityValues.GetTime(activityValues, ActivityValues.EndTime);
					await db.UpdateAsync(activity, token: cancellationToken).ConfigureAwait(false);

					// Each change takes the next id and becomes the active revision. After the
					// loop, ActiveActivityRevisionId points at the batch's last change; an empty
					// batch leaves both unchanged.
					changeId = changeId.Next();
					dao.ActiveActivityRevisionId = await db.InsertWithInt32IdentityAsync(new ActivityRevisionDao
					{
						ActivityId = activity.ActivityId,
						ChangeId = changeId.Value,
						ChangeType = change.ChangeType,
						Values = SerializeValues(change.Values?.Values),
						EnvironmentId = environment?.EnvironmentId,
						CreatedUtcTime = Clock.DateTimeUtcNow()
					}, token: cancellationToken).ConfigureAwait(false);
				}

				// Property updates are applied to the stored properties after the changes, in the
				// same transaction.
				if (propertyUpdates != null)
				{
					dao.Properties = SerializeProperties(propertyUpdates.Apply(DeserializeProperties(dao.Properties)));
				}

				if (moveToEnvironment)
				{
					dao.EnvironmentId = environment!.EnvironmentId;
				}
			}, cancellationToken).ConfigureAwait(false);

			// Read again after the commit, so the result has the new Timestamp and LastChangeId.
			return (await GetTimelineAsync(timeline.TimelineKey, cancellationToken).ConfigureAwait(false))!;
		}
	}

	public async Task<Timeline> SetPropertyUpdatesAsync(Timeline timeline, TimelinePropertyUpdates propertyUpdates, CancellationToken cancellationToken = default)
	{
		using (Profiler.Task("TimelineService.SetPropertyUpdatesAsync"))
		{
			// Only the properties change here, yet UpdateTimelineAsync still advances the
			// timestamp.
			await UpdateTimelineAsync(timeline.TimelineKey, (db, dao) =>
			{
				dao.Properties = SerializeProperties(propertyUpdates.Apply(DeserializeProperties(dao.Properties)));
				return Task.CompletedTask;
			}, cancellationToken).ConfigureAwait(false);

			return (await GetTimelineAsync(timeline.TimelineKey, cancellationToken).ConfigureAwait(false))!;
		}
	}

	/// <summary>Changes the timeline's row in one transaction, giving it a new timestamp.</summary>
	private static Task UpdateTimelineAsync(string timelineKey, Func<DataConnectionAdapter, TimelineDao, Task> update, CancellationToken cancellationToken)
	{
		return Platform.Current.OnDatabaseContextAsync(async a =>
		{
			var db = a.DataConnectionAdapter;
			await using var transaction = await db.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
			// An unknown key throws TimelineNotFoundException inside the transaction, before
			// update runs.
			var dao = await db.Timelines.FirstOrDefaultAsync(b => b.TimelineKey == timelineKey, cancellationToken).ConfigureAwait(false)
				?? throw new TimelineNotFoundException(timelineKey);
			await update(db, dao).ConfigureAwait(false);
			// The timestamp advances after update on every call, whether or not update changed
			// anything. It is saved with the rest of the row.
			dao.Timestamp = new RandomSequence(dao.Timestamp).Next().Value;
			await db.UpdateAsync(dao, token: cancellationToken).ConfigureAwait(false);
			await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
		}, forceNonReadOnlyContext: true);
	}

	private static IQueryable<TimelineRow> QueryTimelines(DataConnectionAdapter db)
	{
		// The left join keeps timelines that have no active revision; their LastChangeId is null.
		return from timeline in db.Timelines
			from revision in db.ActivityRevisions.LeftJoin(b => (int?)b.ActivityRevisionId == timeline.ActiveActivityRevisionId)
			select new TimelineRow { Timeline = timeline, LastChangeId = (long?)revision.ChangeId };
	}

	private static Timeline CreateTimeline(TimelineRow row)
	{
		var dao = row.Timeline;
		// A schema name that ChangeLogSchemas.Find does not know still yields a timeline, with a
		// schema built from just that name. CreatedUtcTime is marked as UTC without conversion.
		return new Timeline(dao.TimelineKey, dao.UserId, dao.EnvironmentId!)
		{
			PublishKey = dao.PublishKey,
			Name = dao.Name,
			Schema = ChangeLogSchemas.Find(dao.SchemaName) ?? new TimelineSchema(new TimelineType(dao.SchemaName)),
			Properties = DeserializeProperties(dao.Properties),
			Source = dao.Source == null ? null : JsonConvert.DeserializeObject<TimelineSource>(dao.Source, JsonSettings.Default),
			Timestamp = new RandomSequence(dao.Timestamp),
			CreatedUtcTime = DateTime.SpecifyKind(dao.CreatedUtcTime, DateTimeKind.Utc),
			LastChangeId = row.LastChangeId == null ? null : new RandomSequence(row.LastChangeId.Value)
		};
	}

	private static string SerializeProperties(TimelineProperty[] properties)
	{
		return JsonConvert.SerializeObject(properties, JsonSettings.Default);
	}

	private static TimelineProperty[] DeserializeProperties(string? properties)
	{
		// A null column reads as no properties.
		return properties == null ? Array.Empty<TimelineProperty>() : JsonConvert.DeserializeObject<TimelineProperty[]>(properties, JsonSettings.Default)!;
	}

	/// <summary>Entity values as a JSON object, their names as given.</summary>
	private static string? SerializeValues(IReadOnlyDictionary<string, string?>? values)
	{
		return values == null ? null : JsonConvert.SerializeObject(values);
	}

	private static EntityValues? DeserializeValues(string? values)
	{
		// Null stays null, which the update merge in AddChangesAsync treats as no values.
		return values == null ? null : new EntityValues(JsonConvert.DeserializeObject<Dictionary<string, string?>>(values)!);
	}

	/// <summary>
	/// One result of QueryTimelines: the timeline row and the ChangeId of its active revision.
	/// </summary>
	private class TimelineRow
	{
		public TimelineDao Timeline { get; set; } = null!;

		public long? LastChangeId { get; set; }
	}
}

/*
 * Reads a timeline's groups, group lists and activities from rows of the Activities table, each
 * row's Values column holding a JSON object of string fields. LoadGroupsAsync runs first and
 * returns both dictionaries keyed by the rows' ActivityId. LoadActivitiesAsync and CreateActivity
 * then take those dictionaries and attach to each activity the group and group list whose EntityId
 * equals the ids stored in its values. A group list resolves its member groups in the same way, by
 * entity id.
 */
using LinqToDB;
using LinqToDB.Async;
using Newtonsoft.Json;
using Oblatix.ManicTime.Server.Data.Dao;
using Oblatix.ManicTime.Shared.Databases.Timelines;
using Oblatix.ManicTime.Shared.Reporting;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;
using Oblatix.ManicTime.Shared.Tags;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;

namespace Oblatix.ManicTime.Server.Reporting;

/// <summary>
/// Reads timelines' reports from their change-log entities (the Activities table, <see cref="ActivityValues"/>): the groups
/// and tag combinations of a timeline, and its activities in a time range, found by their StartTime and EndTime columns.
/// </summary>
public static class ActivityReportLoader
{
	/// <summary>The groups and group lists of the timeline, by their row ids.</summary>
	public static async Task<(Dictionary<int, ReportGroup> Groups, Dictionary<int, ReportGroupList> GroupLists)> LoadGroupsAsync(
		DataConnectionAdapter db, TimelineDao timeline, CancellationToken cancellationToken)
	{
		// Groups and group lists come back in one query and are split in memory by EntityType.
		var rows = await db.Activities
			.Where(a => a.TimelineId == timeline.TimelineId && (a.EntityType == ActivityValues.GroupEntity || a.EntityType == ActivityValues.GroupListEntity))
			.ToArrayAsync(cancellationToken).ConfigureAwait(false);
		// A schema name that maps to no report group type gives 0, and every group and list of
		// this timeline carries that type.
		var reportGroupType = (byte)(ReportGroupTypeMap.GetReportGroupType(timeline.SchemaName) ?? 0);

		var groups = rows.Where(a => a.EntityType == ActivityValues.GroupEntity).Select(a =>
		{
			var values = Deserialize(a.Values);
			// The name falls back to the entity id, and the key falls back to the name, so a row
			// without values still gets a usable key.
			var name = ActivityValues.Get(values, ActivityValues.Name) ?? a.EntityId;
			return new ReportGroup
			{
				GroupId = a.ActivityId,
				EntityId = a.EntityId,
				Key = ActivityValues.Get(values, ActivityValues.Key) ?? name,
				Name = name,
				Color = ActivityValues.Get(values, ActivityValues.Color)?.TrimStart('#'),
				SkipColor = string.Equals(ActivityValues.Get(values, ActivityValues.SkipColor), "true", StringComparison.OrdinalIgnoreCase),
				Icon16 = ActivityValues.GetBytes(values, ActivityValues.Icon16),
				Icon32 = ActivityValues.GetBytes(values, ActivityValues.Icon32),
				ReportGroupType = reportGroupType
			};
		}).ToDictionary(a => a.GroupId);
		// Group lists name their groups by entity id, not row id, so a second index is needed;
		// ToDictionary throws if two groups share an entity id.
		var groupsByEntityId = groups.Values.ToDictionary(a => a.EntityId);

		var groupLists = rows.Where(a => a.EntityType == ActivityValues.GroupListEntity).Select(a =>
		{
			var values = Deserialize(a.Values);
			// GroupIds is a comma-separated list of group entity ids: blank entries are dropped,
			// ids are trimmed, and unknown ids are skipped. For example, "g1, ,g9" with only g1
			// loaded gives one group.
			var listGroups = (ActivityValues.Get(values, ActivityValues.GroupIds) ?? "")
				.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
				.Select(b => groupsByEntityId.GetValueOrDefault(b))
				.Where(b => b != null)
				.Select(b => b!)
				.ToArray();
			// The list's key and name are built from its member groups' keys and names in list
			// order, not read from the row.
			var key = listGroups.Select(b => b.Key).GetDisplayKey();
			return new ReportGroupList
			{
				GroupListId = a.ActivityId,
				EntityId = a.EntityId,
				Key = key,
				Name = listGroups.Select(b => b.Name).GetDisplayKey(),
				Color = ActivityValues.Get(values, ActivityValues.Color)?.TrimStart('#'),
				GroupIds = listGroups.Select(b => b.GroupId).ToArray(),
				Groups = listGroups,
				ReportGroupType = reportGroupType
			};
		}).ToDictionary(a => a.GroupListId);

		return (groups, groupLists);
	}

	/// <summary>The activities of the timeline that run between the two local times, by start time.</summary>
	public static async Task<ActivityReportActivity[]> LoadActivitiesAsync(DataConnectionAdapter db, TimelineDao timeline, DateTime fromTime, DateTime toTime,
		IReadOnlyDictionary<int, ReportGroup> groups, IReadOnlyDictionary<int, ReportGroupList> groupLists, CancellationToken cancellationToken)
	{
		// Overlap test: an activity from 08:00 to 10:00 is returned for a range starting at 09:00,
		// and it is not clipped to the range here.
		var rows = await db.Activities
			.Where(a => a.TimelineId == timeline.TimelineId && a.EntityType == ActivityValues.ActivityEntity && !a.Deleted
				&& a.StartTime < toTime && a.EndTime > fromTime)
			.OrderBy(a => a.StartTime)
			.ToArrayAsync(cancellationToken).ConfigureAwait(false);
		return rows.Select(a => CreateActivity(timeline, a, groups, groupLists)).ToArray();
	}

	/// <summary>
	/// Resolves the group and group list by a linear search over the dictionaries' values for a
	/// matching EntityId. The name falls back from the activity's own name to the list's, then the
	/// group's, then "". Start and end must be set; they are wrapped with a zero offset. IsActive
	/// is null when absent and true for any value except "false", ignoring case.
	/// </summary>
	public static ActivityReportActivity CreateActivity(TimelineDao timeline, ActivityDao row, IReadOnlyDictionary<int, ReportGroup> groups, IReadOnlyDictionary<int, ReportGroupList> groupLists)
	{
		var values = Deserialize(row.Values);
		var groupEntityId = ActivityValues.Get(values, ActivityValues.GroupId);
		var groupListEntityId = ActivityValues.Get(values, ActivityValues.GroupListId);
		var group = groupEntityId == null ? null : groups.Values.FirstOrDefault(a => a.EntityId == groupEntityId);
		var groupList = groupListEntityId == null ? null : groupLists.Values.FirstOrDefault(a => a.EntityId == groupListEntityId);
		var isActive = ActivityValues.Get(values, ActivityValues.IsActive);
		return new ActivityReportActivity
		{
			ActivityId = row.ActivityId,
			EntityId = row.EntityId,
			TimelineKey = timeline.TimelineKey,
			TimelinePublishKey = timeline.PublishKey,
			StartTime = new DateTimeOffset(row.StartTime!.Value, TimeSpan.Zero),
			EndTime = new DateTimeOffset(row.EndTime!.Value, TimeSpan.Zero),
			Name = ActivityValues.Get(values, ActivityValues.Name) ?? groupList?.Name ?? group?.Name ?? "",
			GroupId = group?.GroupId,
			Group = group,
			GroupListId = groupList?.GroupListId,
			GroupList = groupList,
			IsActive = isActive == null ? null : !string.Equals(isActive, "false", StringComparison.OrdinalIgnoreCase),
			Notes = ActivityValues.Get(values, ActivityValues.Notes)
		};
	}

	private static EntityValues? Deserialize(string? values)
	{
		// A null Values column gives null EntityValues; otherwise the JSON must be an object whose
		// values are strings or null.
		return values == null ? null : new EntityValues(JsonConvert.DeserializeObject<Dictionary<string, string?>>(values)!);
	}
}

using LinqToDB.Mapping;

namespace Oblatix.ManicTime.Server.Data.Dao;

/// <summary>
/// A row of the Activities table: an entity of a timeline's change log (an activity, a group, ...) with its values
/// after the last of its changes, which are its ActivityRevisions rows.
/// </summary>
[Table("Activities")]
public class ActivityDao
{
	/// <summary>
	/// Generated by the database on insert; ActivityRevisions rows point back to it through
	/// ActivityId.
	/// </summary>
	[PrimaryKey, Identity]
	public int ActivityId { get; set; }

	[Column, NotNull]
	public int TimelineId { get; set; }

	[Column, NotNull]
	public string EntityType { get; set; } = "";

	/// <summary>
	/// With EntityType, identifies the entity within its timeline's change log.
	/// </summary>
	[Column, NotNull]
	public string EntityId { get; set; } = "";

	/// <summary>The entity's values, a JSON object.</summary>
	[Column]
	public string? Values { get; set; }

	[Column]
	public bool Deleted { get; set; }

	/// <summary>The local time the entity starts at, its "StartTime" value (an activity's); read by date range for the reports.</summary>
	[Column]
	public DateTime? StartTime { get; set; }

	/// <summary>The local time the entity ends at, its "EndTime" value.</summary>
	[Column]
	public DateTime? EndTime { get; set; }
}

using LinqToDB.Mapping;

namespace Oblatix.ManicTime.Server.Data.Dao;

/// <summary>A row of the Timelines table.</summary>
[Table("Timelines")]
public class TimelineDao
{
	/// <summary>
	/// Generated by the database; other tables refer to a timeline by this id, while the timeline
	/// service looks one up by TimelineKey.
	/// </summary>
	[PrimaryKey, Identity]
	public int TimelineId { get; set; }

	[Column, NotNull]
	public string TimelineKey { get; set; } = "";

	[Column, NotNull]
	public string PublishKey { get; set; } = "";

	/// <summary>
	/// The id of the owning user.
	/// </summary>
	[Column]
	public int UserId { get; set; }

	/// <summary>
	/// The environment (computer) the timeline comes from, a TimelineEnvironments key.
	/// </summary>
	[Column]
	public string? EnvironmentId { get; set; }

	[Column]
	public string? Name { get; set; }

	[Column, NotNull]
	public string SchemaName { get; set; } = "";

	/// <summary>The timeline's properties, a JSON array.</summary>
	[Column]
	public string? Properties { get; set; }

	/// <summary>The <see cref="Shared.Timelines.TimelineSource"/> of an external timeline as JSON; null for one with a change log.</summary>
	[Column]
	public string? Source { get; set; }

	/// <summary>The <see cref="Shared.RandomSequence"/> value that is new with every update of the timeline.</summary>
	[Column]
	public long Timestamp { get; set; }

	[Column]
	public DateTime CreatedUtcTime { get; set; }

	/// <summary>The ActivityRevisions row of the last change of the timeline's change log; null while it has none.</summary>
	[Column]
	public int? ActiveActivityRevisionId { get; set; }

	/// <summary>The LeaveIntervalRevisions row of the last change of the timeline's leave intervals.</summary>
	[Column]
	public int? ActiveLeaveIntervalRevisionId { get; set; }
}

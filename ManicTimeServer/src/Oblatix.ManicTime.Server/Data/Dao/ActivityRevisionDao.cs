using LinqToDB.Mapping;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;

namespace Oblatix.ManicTime.Server.Data.Dao;

/// <summary>A row of the ActivityRevisions table: one change of a timeline's change log, as the client sent it.</summary>
[Table("ActivityRevisions")]
public class ActivityRevisionDao
{
	[PrimaryKey, Identity]
	public int ActivityRevisionId { get; set; }

	/// <summary>
	/// The Activities row this change belongs to.
	/// </summary>
	[Column, NotNull]
	public int ActivityId { get; set; }

	/// <summary>The <see cref="Shared.RandomSequence"/> value of the change id.</summary>
	[Column]
	public long ChangeId { get; set; }

	/// <summary>
	/// What kind of change this is, stored as its ChangeType value.
	/// </summary>
	[Column]
	public ChangeType ChangeType { get; set; }

	/// <summary>The values the change sets, a JSON object.</summary>
	[Column]
	public string? Values { get; set; }

	/// <summary>The environment that sent the change.</summary>
	[Column]
	public string? EnvironmentId { get; set; }

	/// <summary>
	/// The UTC time the row was created.
	/// </summary>
	[Column]
	public DateTime CreatedUtcTime { get; set; }
}

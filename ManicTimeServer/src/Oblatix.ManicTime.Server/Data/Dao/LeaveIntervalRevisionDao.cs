using LinqToDB.Mapping;

namespace Oblatix.ManicTime.Server.Data.Dao;

/// <summary>A row of the LeaveIntervalRevisions table: one change of a leave interval.</summary>
[Table("LeaveIntervalRevisions")]
public class LeaveIntervalRevisionDao
{
	[PrimaryKey, Identity]
	public int LeaveIntervalRevisionId { get; set; }

	/// <summary>
	/// The LeaveIntervals row this change belongs to.
	/// </summary>
	[Column, NotNull]
	public int LeaveIntervalId { get; set; }
}

using LinqToDB.Mapping;

namespace Oblatix.ManicTime.Server.Data.Dao;

/// <summary>A row of the LeaveIntervals table: a leave interval of a timeline, whose changes are its LeaveIntervalRevisions rows.</summary>
[Table("LeaveIntervals")]
public class LeaveIntervalDao
{
	[PrimaryKey, Identity]
	public int LeaveIntervalId { get; set; }

	/// <summary>
	/// The Timelines row the leave interval belongs to.
	/// </summary>
	[Column, NotNull]
	public int TimelineId { get; set; }
}

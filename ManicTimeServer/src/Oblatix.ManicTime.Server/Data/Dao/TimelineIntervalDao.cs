using LinqToDB.Mapping;

namespace Oblatix.ManicTime.Server.Data.Dao;

/// <summary>A row of the TimelineIntervals table: a time interval of a timeline.</summary>
[Table("TimelineIntervals")]
public class TimelineIntervalDao
{
	[PrimaryKey, Identity]
	public int TimelineIntervalId { get; set; }

	/// <summary>
	/// The Timelines row this interval belongs to.
	/// </summary>
	[Column, NotNull]
	public int TimelineId { get; set; }
}

using LinqToDB.Mapping;

namespace Oblatix.ManicTime.Server.Data.Dao;

/// <summary>A row of the Timelines table.</summary>
[Table("Timelines")]
public class TimelineDao
{
	[PrimaryKey, Identity]
	public int TimelineId { get; set; }

	[Column, NotNull]
	public string TimelineKey { get; set; } = "";

	[Column]
	public int UserId { get; set; }

	[Column, NotNull]
	public string EnvironmentId { get; set; } = "";
}

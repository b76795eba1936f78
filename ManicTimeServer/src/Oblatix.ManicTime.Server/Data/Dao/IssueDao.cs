using LinqToDB.Mapping;

namespace Oblatix.ManicTime.Server.Data.Dao;

/// <summary>A row of the Issues table: an issue found on a timeline.</summary>
[Table("Issues")]
public class IssueDao
{
	[PrimaryKey, Identity]
	public int IssueId { get; set; }

	/// <summary>
	/// The Timelines row the issue was found on.
	/// </summary>
	[Column, NotNull]
	public int TimelineId { get; set; }
}

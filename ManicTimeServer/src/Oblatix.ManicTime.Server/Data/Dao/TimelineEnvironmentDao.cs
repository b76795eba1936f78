using LinqToDB.Mapping;

namespace Oblatix.ManicTime.Server.Data.Dao;

/// <summary>A row of the TimelineEnvironments table: an environment (computer) as its client last told it.</summary>
[Table("TimelineEnvironments")]
public class TimelineEnvironmentDao
{
	/// <summary>
	/// Not generated by the database: the row is keyed by the environment's own id.
	/// </summary>
	[PrimaryKey]
	public string EnvironmentId { get; set; } = "";

	[Column]
	public string? DeviceSystemName { get; set; }

	[Column]
	public string? OperatingSystemName { get; set; }
}

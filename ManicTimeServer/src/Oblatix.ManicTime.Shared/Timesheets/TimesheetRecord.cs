using LinqToDB.Mapping;

namespace Oblatix.ManicTime.Shared.Timesheets;

/// <summary>A row of the Timesheets table: a saved timesheet, its settings as JSON.</summary>
[Table("Timesheets")]
public class TimesheetRecord
{
	/// <summary>
	/// The database assigns the id on insert; 0 in a record means none yet.
	/// </summary>
	[PrimaryKey, Identity]
	[Column]
	public int TimesheetId { get; set; }

	[Column, NotNull]
	public int OwnerId { get; set; }

	/// <summary>
	/// "{}" keeps the column non-null when a record has no settings.
	/// </summary>
	[Column, NotNull]
	public string Settings { get; set; } = "{}";
}

using LinqToDB.Mapping;

namespace Oblatix.ManicTime.Server.Data.Dao;

/// <summary>A row of the CustomWorkTimeSettings table: the work time of one user, where it differs from the default.</summary>
[Table("CustomWorkTimeSettings")]
public class CustomWorkTimeSettingsDao
{
	/// <summary>
	/// No primary key is mapped; this is the user whose work time the row holds.
	/// </summary>
	[Column]
	public int UserId { get; set; }
}

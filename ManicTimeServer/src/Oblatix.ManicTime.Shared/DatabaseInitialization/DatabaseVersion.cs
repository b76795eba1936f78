using LinqToDB.Mapping;

namespace Oblatix.ManicTime.Shared.DatabaseInitialization;

/// <summary>The schema version of one part of the server database.</summary>
[Table("DatabaseVersions")]
public class DatabaseVersion
{
	/// <summary>
	/// One row per part name; InsertOrReplaceAsync in DatabaseUpgrades depends on this key.
	/// </summary>
	[PrimaryKey, Column(CanBeNull = false)]
	public string Name { get; set; } = null!;

	[Column]
	public int Version { get; set; }
}

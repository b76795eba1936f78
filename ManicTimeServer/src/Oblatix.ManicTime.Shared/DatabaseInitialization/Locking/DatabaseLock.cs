using LinqToDB.Mapping;

namespace Oblatix.ManicTime.Shared.DatabaseInitialization.Locking;

/// <summary>The lock of a database while it is initialized: the value its holder's <see cref="IDatabaseLockProvider"/> wrote.</summary>
[Table("DatabaseLocks")]
public class DatabaseLock
{
	/// <summary>
	/// One row per database, so a second INSERT OR IGNORE inserts nothing.
	/// </summary>
	[PrimaryKey, Column(CanBeNull = false)]
	public string Name { get; set; } = null!;

	[Column(CanBeNull = false)]
	public string Value { get; set; } = null!;
}

namespace Oblatix.ManicTime.Shared.DatabaseInitialization.Locking;

/// <summary>Says who holds the database lock (taken while a database is initialized or upgraded), from the lock value it wrote.</summary>
public interface IDatabaseLockProvider
{
	/// <summary>A lock value naming this process.</summary>
	string CreateLock();

	/// <summary>
	/// Whether the value names this process; DatabaseUpgrades then takes the lock over without
	/// waiting.
	/// </summary>
	bool IsLockOwnedByMe(string value);

	/// <summary>Whether the holder named in the lock value still runs; a lock of a holder that is gone can be taken over.</summary>
	Task<bool> IsLockOwnerAliveAsync(string value, CancellationToken cancellationToken = default);
}

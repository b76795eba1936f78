using System.Collections.Concurrent;
using LinqToDB;
using LinqToDB.Async;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Shared.DatabaseInitialization.Locking;
using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Shared.DatabaseInitialization;

/// <summary>
/// The schema versions of the parts of the server database, and the upgrades this start made:
/// <see cref="Get"/> tells, for example, whether a part was created just now (<see cref="DatabaseUpgrade.FromVersion"/> is null).
/// </summary>
public class DatabaseUpgrades
{
	/// <summary>
	/// Keyed by database and part, so a later upgrade of the same pair replaces the earlier record.
	/// </summary>
	private readonly ConcurrentDictionary<(string ConnectionInfoKey, string Name), DatabaseUpgrade> _upgrades = new();
	private readonly IDatabaseLockProvider? _lockProvider;

	/// <param name="lockProvider">Registered in a Kubernetes cluster only: the upgrades then hold the database lock.</param>
	public DatabaseUpgrades(IDatabaseLockProvider? lockProvider = null)
	{
		_lockProvider = lockProvider;
	}

	/// <summary>
	/// Brings the part <paramref name="name"/> to <paramref name="version"/>: runs <paramref name="upgradeAsync"/> with the stored version
	/// (null for a new part) when it is older, stores the new version and records the upgrade.
	/// </summary>
	public async Task<DatabaseUpgrade> UpgradeAsync(string connectionInfoKey, string name, int version, Func<ServerDatabaseContext, int?, Task> upgradeAsync, CancellationToken cancellationToken)
	{
		// The lock is taken before the transaction and released in finally, so a failed upgrade
		// still frees it.
		string? lockValue = await TakeLockAsync(connectionInfoKey, cancellationToken).ConfigureAwait(false);
		try
		{
			var upgrade = await Platform.Current.OnDatabaseContextAsync(async context =>
			{
				var connection = context.DataConnectionAdapter;
				// Reading the version, running the upgrade and storing the new version commit
				// together. If upgradeAsync throws, the transaction is disposed uncommitted and
				// nothing is stored or recorded.
				await using var transaction = await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
				var stored = await connection.GetTable<DatabaseVersion>()
					.Where(a => a.Name == name)
					.Select(a => (int?)a.Version)
					.FirstOrDefaultAsync(cancellationToken)
					.ConfigureAwait(false);
				// A stored version equal to or newer than the requested one runs nothing, but the
				// record still gives the stored version as FromVersion.
				if (stored == null || stored < version)
				{
					await upgradeAsync(context, stored).ConfigureAwait(false);
					await connection.InsertOrReplaceAsync(new DatabaseVersion { Name = name, Version = version }, token: cancellationToken).ConfigureAwait(false);
					ApplicationLog.WriteInfo("Database {0} upgraded from version {1} to {2}.", name, stored?.ToString() ?? "none", version);
				}

				await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
				return new DatabaseUpgrade(connectionInfoKey, name, stored, version);
			}).ConfigureAwait(false);

			// Recorded only after the commit, so Get never returns an upgrade that was rolled
			// back.
			return _upgrades[(connectionInfoKey, name)] = upgrade;
		}
		finally
		{
			if (lockValue != null)
			{
				// Deletes only the row holding this call's value, so a lock another holder has
				// since taken over stays in place. CancellationToken.None lets the release run
				// even after cancellation.
				await Platform.Current.OnDatabaseContextAsync(a => a.DataConnectionAdapter.GetTable<DatabaseLock>()
					.DeleteAsync(b => b.Name == connectionInfoKey && b.Value == lockValue, CancellationToken.None)).ConfigureAwait(false);
			}
		}
	}

	/// <summary>
	/// Takes the lock of the database <paramref name="connectionInfoKey"/> when a lock provider is registered: free, its own
	/// or of a holder that is gone, else after the holder released it. Returns the lock value written, null without a provider.
	/// </summary>
	private async Task<string?> TakeLockAsync(string connectionInfoKey, CancellationToken cancellationToken)
	{
		if (_lockProvider == null)
		{
			return null;
		}

		// One value per call. Every retry reuses it, so the value that ends up written is the one
		// finally deleted.
		string value = _lockProvider.CreateLock();
		while (!await Platform.Current.OnDatabaseContextAsync(async context =>
		{
			var connection = context.DataConnectionAdapter;
			// The insert affects one row only when no lock row exists for this database; a result
			// of 0 means the lock is held.
			if (await connection.ExecuteAsync("INSERT OR IGNORE INTO DatabaseLocks (Name, Value) VALUES (@Name, @Value)", cancellationToken,
				new Parameter<string>("Name", connectionInfoKey), new Parameter<string>("Value", value)).ConfigureAwait(false) == 1)
			{
				return true;
			}

			var locks = connection.GetTable<DatabaseLock>().Where(a => a.Name == connectionInfoKey);
			string? held = await locks.Select(a => a.Value).FirstOrDefaultAsync(cancellationToken).ConfigureAwait(false);
			// A null value means the row disappeared after the insert, and the loop tries again.
			// The takeover update matches the value just read, so when two processes take over the
			// same lock, only one gets a count of 1.
			return held != null
				&& (_lockProvider.IsLockOwnedByMe(held) || !await _lockProvider.IsLockOwnerAliveAsync(held, cancellationToken).ConfigureAwait(false))
				&& await locks.Where(a => a.Value == held).Set(a => a.Value, value).UpdateAsync(cancellationToken).ConfigureAwait(false) == 1;
		}).ConfigureAwait(false))
		{
			ApplicationLog.WriteInfo("Waiting for the lock of database {0}.", connectionInfoKey);
			// Retries every five seconds with no limit; only cancellation ends the wait, by
			// throwing.
			await Task.Delay(TimeSpan.FromSeconds(5), cancellationToken).ConfigureAwait(false);
		}

		return value;
	}

	/// <summary>The upgrade this start made to the part <paramref name="name"/>.</summary>
	public DatabaseUpgrade Get(string connectionInfoKey, string name)
	{
		// Throws until UpgradeAsync has run for this pair in this process.
		return _upgrades.TryGetValue((connectionInfoKey, name), out var upgrade)
			? upgrade
			: throw new InvalidOperationException($"Database {connectionInfoKey}/{name} is not initialized.");
	}
}

using System.Collections.Concurrent;
using LinqToDB;
using LinqToDB.Async;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Shared.DatabaseInitialization;

/// <summary>
/// The schema versions of the parts of the server database, and the upgrades this start made:
/// <see cref="Get"/> tells, for example, whether a part was created just now (<see cref="DatabaseUpgrade.FromVersion"/> is null).
/// </summary>
public class DatabaseUpgrades
{
	private readonly ConcurrentDictionary<(string ConnectionInfoKey, string Name), DatabaseUpgrade> _upgrades = new();

	/// <summary>
	/// Brings the part <paramref name="name"/> to <paramref name="version"/>: runs <paramref name="upgradeAsync"/> with the stored version
	/// (null for a new part) when it is older, stores the new version and records the upgrade.
	/// </summary>
	public async Task<DatabaseUpgrade> UpgradeAsync(string connectionInfoKey, string name, int version, Func<ServerDatabaseContext, int?, Task> upgradeAsync, CancellationToken cancellationToken)
	{
		var upgrade = await Platform.Current.OnDatabaseContextAsync(async context =>
		{
			var connection = context.DataConnectionAdapter;
			await using var transaction = await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
			var stored = await connection.GetTable<DatabaseVersion>()
				.Where(a => a.Name == name)
				.Select(a => (int?)a.Version)
				.FirstOrDefaultAsync(cancellationToken)
				.ConfigureAwait(false);
			if (stored == null || stored < version)
			{
				await upgradeAsync(context, stored).ConfigureAwait(false);
				await connection.InsertOrReplaceAsync(new DatabaseVersion { Name = name, Version = version }, token: cancellationToken).ConfigureAwait(false);
				ApplicationLog.WriteInfo("Database {0} upgraded from version {1} to {2}.", name, stored?.ToString() ?? "none", version);
			}

			await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
			return new DatabaseUpgrade(connectionInfoKey, name, stored, version);
		}).ConfigureAwait(false);

		return _upgrades[(connectionInfoKey, name)] = upgrade;
	}

	/// <summary>The upgrade this start made to the part <paramref name="name"/>.</summary>
	public DatabaseUpgrade Get(string connectionInfoKey, string name)
	{
		return _upgrades.TryGetValue((connectionInfoKey, name), out var upgrade)
			? upgrade
			: throw new InvalidOperationException($"Database {connectionInfoKey}/{name} is not initialized.");
	}
}

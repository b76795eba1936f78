using LinqToDB.Data;

namespace Oblatix.ManicTime.Server;

/// <summary>The engine and version of the server's database, e.g. "SQLite 3.46.1".</summary>
public static class ServerDatabaseInfo
{
	/// <summary>
	/// The engine name is fixed; only the version comes from the database query.
	/// </summary>
	public static Task<string> GetAsync(CancellationToken cancellationToken) =>
		Platform.Current.OnDatabaseContextAsync(async context =>
			"SQLite " + await context.DataConnectionAdapter.ExecuteAsync<string>("select sqlite_version()", cancellationToken).ConfigureAwait(false));
}

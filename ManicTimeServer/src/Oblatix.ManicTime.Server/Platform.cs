/*
 * Opens one SQLite database file through linq2db, creates missing tables at startup, and hands out
 * a new connection for each unit of work. Initialize must run first, because it sets the static
 * instance that Current returns; before that, Current throws.
 */
using LinqToDB;
using LinqToDB.Data;
using LinqToDB.DataProvider.SQLite;
using LinqToDB.Mapping;
using Oblatix.ManicTime.Server.Database.Logging;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Profiling;

namespace Oblatix.ManicTime.Server;

/// <summary>The server database: one SQLite file in the data folder, reached through linq2db.</summary>
public partial class Platform
{
	private static Platform? _current;
	private readonly string _connectionString;

	public static Platform Current => _current ?? throw new InvalidOperationException("The database is not initialized.");

	private Platform(string databaseFile)
	{
		// Foreign key enforcement is turned off, and commands wait up to 30 seconds.
		_connectionString = $"Data Source={databaseFile};Foreign Keys=False;Default Timeout=30";
	}

	/// <summary>Opens the database named by the settings and creates every table that a <see cref="TableAttribute"/> class of the program maps and the file lacks.</summary>
	public static Platform Initialize(IGlobalAppSettingsSnapshot settings)
	{
		using (Profiler.Task("Platform.Initialize"))
		{
			var platform = new Platform(settings.DatabaseFile());
			using (var connection = platform.CreateDataConnection())
			{
				// Write-ahead logging is a setting stored in the database file, so it holds for
				// every later connection.
				connection.Execute("PRAGMA journal_mode=WAL;");
				// CreateTable needs a compile-time type, so the generic helper is built for each
				// mapped type by reflection; only types carrying TableAttribute directly are
				// included.
				var createTable = typeof(Platform).GetMethod(nameof(CreateTableIfMissing), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!;
				foreach (var type in typeof(Platform).Assembly.GetTypes().Where(a => a.IsDefined(typeof(TableAttribute), false)))
				{
					createTable.MakeGenericMethod(type).Invoke(null, new object[] { connection });
				}
			}

			// The instance becomes Current only after all tables exist.
			return _current = platform;
		}
	}

	public DataConnectionAdapter CreateDataConnection()
	{
		return new DataConnectionAdapter(new DataOptions().UseSQLite(_connectionString, SQLiteProvider.Microsoft).UseInterceptor(DatabaseCommandLogInterceptor.Instance));
	}

	private static void CreateTableIfMissing<T>(DataConnection connection) where T : notnull
	{
		connection.CreateTable<T>(tableOptions: TableOptions.CreateIfNotExists);
	}

	public async Task OnDatabaseContextAsync(Func<ServerDatabaseContext, Task> action, bool forceNonReadOnlyContext = false)
	{
		// Each call gets its own connection, which is disposed when the action's task completes.
		await using var connection = CreateDataConnection();
		await action(new ServerDatabaseContext(connection)).ConfigureAwait(false);
	}

	public async Task<T> OnDatabaseContextAsync<T>(Func<ServerDatabaseContext, Task<T>> action, bool forceNonReadOnlyContext = false)
	{
		await using var connection = CreateDataConnection();
		return await action(new ServerDatabaseContext(connection)).ConfigureAwait(false);
	}
}

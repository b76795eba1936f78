/*
 * Combines three layers of settings into snapshots: defaults, the settings file, then each scope's
 * values saved as JSON in an SQLite AppSettings table, later layers winning key by key. Saved rows
 * are loaded once, on first use, into an in-memory dictionary that commits update after a
 * successful write. A snapshot is merged at the time it is taken and does not change afterwards.
 * An updater keeps a working copy of one scope and records each change as an action; a commit
 * replays those actions onto the latest saved copy under a commit lock, so two updaters changing
 * different keys of one scope both keep their changes. After each commit, subscribers receive a
 * global-scope snapshot.
 */
using Microsoft.Data.Sqlite;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>
/// The server's settings: <see cref="Defaults"/>, then the settings file (<see cref="FileSettings"/>), then the values
/// saved per scope in the AppSettings table of the server database; a later layer wins.
/// </summary>
public class GlobalAppSettings
{
	/// <summary>
	/// Guards _saved, its dictionary and _subscribers.
	/// </summary>
	private readonly object _syncRoot = new();
	/// <summary>
	/// Serializes commits; a semaphore is used because SaveAsync awaits the database write, which a
	/// lock statement cannot enclose.
	/// </summary>
	private readonly SemaphoreSlim _commitLock = new(1, 1);
	private readonly List<Action<IGlobalAppSettingsSnapshot>> _subscribers = new();
	/// <summary>
	/// Null until GetSaved first runs; afterwards only SaveAsync changes it, and nothing in this
	/// class reloads it from the database.
	/// </summary>
	private Dictionary<SettingsScope, JObject>? _saved;

	public DynamicSettings Defaults { get; set; } = new();

	public DynamicSettings FileSettings { get; set; } = new();

	public ISettingsScopesAccessor? ScopesAccessor { get; set; }

	/// <summary>
	/// Reads global scopes only, ignoring the current scope; when unset the result is int.MaxValue,
	/// so no limit applies.
	/// </summary>
	public int ExternalUserLimit => GetSnapshotForGlobalScope().Get<int?>("users.externalUserLimit") ?? int.MaxValue;

	/// <summary>
	/// Call before the first read: OpenConnection takes the database location from this layer, and
	/// saved values stay cached after the first load. A missing file throws.
	/// </summary>
	public void LoadFile(string path)
	{
		FileSettings = new DynamicSettings(File.ReadAllText(path));
	}

	public IGlobalAppSettingsSnapshot GetSnapshot()
	{
		return GetSnapshot(null, true);
	}

	/// <summary>
	/// Global comes first so the given scope's values override it.
	/// </summary>
	public IGlobalAppSettingsSnapshot GetSnapshot(SettingsScope scope)
	{
		return GetSnapshot(new[] { SettingsScope.Global, scope }, false);
	}

	public IGlobalAppSettingsSnapshot GetSnapshot(SettingsScope[]? scopes, bool useCurrentScopes)
	{
		return new Snapshot(Merge(Defaults, ResolveScopes(scopes, useCurrentScopes), null));
	}

	/// <summary>
	/// A given defaults replaces Defaults; excludeDefaults drops the defaults layer but still
	/// merges the settings file.
	/// </summary>
	public IGlobalAppSettingsSnapshot GetSnapshotForGlobalScope(DynamicSettings? defaults = null, bool excludeDefaults = false)
	{
		return new Snapshot(Merge(excludeDefaults ? null : defaults ?? Defaults, SettingsScope.GlobalScopes, null));
	}

	public Task<IGlobalAppSettingsUpdater> GetUpdaterAsync(CancellationToken cancellationToken = default)
	{
		return GetUpdaterAsync(ResolveScopes(null, true), null, cancellationToken);
	}

	public Task<IGlobalAppSettingsUpdater> GetUpdaterAsync(SettingsScope scope, CancellationToken cancellationToken = default)
	{
		return GetUpdaterAsync(new[] { SettingsScope.Global, scope }, null, cancellationToken);
	}

	public Task<IGlobalAppSettingsUpdater> GetUpdaterForGlobalScopeAsync(CancellationToken cancellationToken = default)
	{
		return GetUpdaterAsync(SettingsScope.GlobalScopes, null, cancellationToken);
	}

	/// <summary>An updater that writes to the last of <paramref name="scopes"/> and reads through all of them.</summary>
	public Task<IGlobalAppSettingsUpdater> GetUpdaterAsync(SettingsScope[] scopes, DynamicSettings? defaults = null, CancellationToken cancellationToken = default)
	{
		// Global is added in front if absent: [user] reads Global then user and writes user. An
		// empty array throws at scopes[^1].
		var readScopes = scopes.Contains(SettingsScope.Global) ? scopes : new[] { SettingsScope.Global }.Concat(scopes).ToArray();
		return Task.FromResult<IGlobalAppSettingsUpdater>(new Updater(this, readScopes, scopes[^1], defaults ?? Defaults));
	}

	/// <summary>
	/// Calls <paramref name="onChanged"/> with the global settings after every commit, until the returned subscription is
	/// disposed; its errors are logged, not thrown.
	/// </summary>
	public IDisposable SafeSubscribe(Action<IGlobalAppSettingsSnapshot> onChanged)
	{
		// The same action can be added twice; disposing one subscription removes one occurrence.
		lock (_syncRoot)
		{
			_subscribers.Add(onChanged);
		}

		return System.Reactive.Disposables.Disposable.Create(() =>
		{
			lock (_syncRoot)
			{
				_subscribers.Remove(onChanged);
			}
		});
	}

	private SettingsScope[] ResolveScopes(SettingsScope[]? scopes, bool useCurrentScopes)
	{
		// Explicit scopes win, then the accessor's current scopes if asked for, then GlobalScopes.
		return scopes ?? (useCurrentScopes ? ScopesAccessor?.Scopes : null) ?? SettingsScope.GlobalScopes;
	}

	private JObject Merge(DynamicSettings? defaults, IEnumerable<SettingsScope> scopes, (SettingsScope Scope, JObject Values)? replaced)
	{
		var result = defaults == null ? new JObject() : (JObject)defaults.Root.DeepClone();
		DynamicSettings.MergeInto(result, FileSettings.Root);

		var saved = GetSaved();
		foreach (var scope in scopes)
		{
			// An updater's uncommitted working copy stands in for its scope, so its Get sees
			// pending changes.
			JObject? values = replaced?.Scope == scope ? replaced.Value.Values : null;
			lock (_syncRoot)
			{
				// Read under the lock because SaveAsync replaces entries under it.
				values ??= saved.GetValueOrDefault(scope);
			}

			if (values != null)
			{
				DynamicSettings.MergeInto(result, values);
			}
		}

		return result;
	}

	private Dictionary<SettingsScope, JObject> GetSaved()
	{
		lock (_syncRoot)
		{
			if (_saved != null)
			{
				return _saved;
			}

			var saved = new Dictionary<SettingsScope, JObject>();
			// Runs under _syncRoot, so other readers wait for the first load; a row whose Value is
			// not a JSON object throws and nothing is cached.
			using var connection = OpenConnection();
			using var command = connection.CreateCommand();
			command.CommandText = "SELECT ScopeType, ScopeId, Value FROM AppSettings";
			using var reader = command.ExecuteReader();
			while (reader.Read())
			{
				saved[new SettingsScope(reader.GetString(0), reader.GetString(1))] = JObject.Parse(reader.GetString(2));
			}

			return _saved = saved;
		}
	}

	private async Task SaveAsync(SettingsScope scope, Action<JObject> change, CancellationToken cancellationToken)
	{
		// Taken before the saved values are read, so read, change and write form one step relative
		// to other commits.
		await _commitLock.WaitAsync(cancellationToken).ConfigureAwait(false);
		try
		{
			JObject values;
			lock (_syncRoot)
			{
				// The change runs on a clone; the cache is replaced only after the write below
				// succeeds, so a failed write leaves it as it was.
				values = (JObject?)GetSaved().GetValueOrDefault(scope)?.DeepClone() ?? new JObject();
			}

			change(values);

			using (var connection = OpenConnection())
			using (var command = connection.CreateCommand())
			{
				// Upsert on the (ScopeType, ScopeId) primary key: one row per scope, whose whole
				// JSON is replaced.
				command.CommandText = "INSERT INTO AppSettings (ScopeType, ScopeId, Value) VALUES ($type, $id, $value) " +
				                      "ON CONFLICT (ScopeType, ScopeId) DO UPDATE SET Value = excluded.Value";
				command.Parameters.AddWithValue("$type", scope.Type);
				command.Parameters.AddWithValue("$id", scope.Id);
				command.Parameters.AddWithValue("$value", values.ToString(Newtonsoft.Json.Formatting.None));
				await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
			}

			lock (_syncRoot)
			{
				// GetSaved already ran above, so _saved is set.
				_saved![scope] = values;
			}
		}
		finally
		{
			_commitLock.Release();
		}

		Action<IGlobalAppSettingsSnapshot>[] subscribers;
		lock (_syncRoot)
		{
			// Copied under the lock and called outside it, after the commit lock is released, so a
			// subscriber may subscribe or unsubscribe without blocking.
			subscribers = _subscribers.ToArray();
		}

		foreach (var subscriber in subscribers)
		{
			try
			{
				// Global scopes with defaults, whatever scope was committed.
				subscriber(GetSnapshot(null, false));
			}
			catch (Exception ex)
			{
				// The commit is already saved; a failing subscriber is logged and the rest are
				// still called.
				ApplicationLog.WriteError(ex);
			}
		}
	}

	private SqliteConnection OpenConnection()
	{
		// The database file comes from the defaults and the settings file only: the saved values are read from it.
		var values = (JObject)Defaults.Root.DeepClone();
		DynamicSettings.MergeInto(values, FileSettings.Root);
		var snapshot = new Snapshot(values);
		// The table is created with IF NOT EXISTS on every open, so a new data directory works
		// without setup.
		Directory.CreateDirectory(snapshot.DataDir());
		var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = snapshot.DatabaseFile() }.ToString());
		connection.Open();
		using var command = connection.CreateCommand();
		command.CommandText = "CREATE TABLE IF NOT EXISTS AppSettings (ScopeType TEXT NOT NULL, ScopeId TEXT NOT NULL, Value TEXT NOT NULL, PRIMARY KEY (ScopeType, ScopeId))";
		command.ExecuteNonQuery();
		return connection;
	}

	/// <summary>
	/// Holds one merged JObject and reads keys from it; it never changes after construction.
	/// </summary>
	private class Snapshot : IGlobalAppSettingsSnapshot
	{
		private readonly JObject _values;

		public Snapshot(JObject values)
		{
			_values = values;
		}

		public T Get<T>(string key)
		{
			return DynamicSettings.ToValue<T>(DynamicSettings.Find(_values, key));
		}
	}

	private class Updater : IGlobalAppSettingsUpdater
	{
		private readonly GlobalAppSettings _owner;
		private readonly SettingsScope[] _readScopes;
		private readonly SettingsScope _scope;
		private readonly DynamicSettings _defaults;
		private readonly List<Action<JObject>> _changes = new();
		/// <summary>
		/// Working copy of the write scope, taken at construction and changed by each call to
		/// Change; it is never stored itself, since CommitAsync replays the recorded actions
		/// instead.
		/// </summary>
		private readonly JObject _values;

		public Updater(GlobalAppSettings owner, SettingsScope[] readScopes, SettingsScope scope, DynamicSettings defaults)
		{
			_owner = owner;
			_readScopes = readScopes;
			_scope = scope;
			_defaults = defaults;
			lock (owner._syncRoot)
			{
				_values = (JObject?)owner.GetSaved().GetValueOrDefault(scope)?.DeepClone() ?? new JObject();
			}
		}

		public T Get<T>(string key)
		{
			// Re-merges every layer on each call, with the working copy standing in for the write
			// scope.
			return DynamicSettings.ToValue<T>(DynamicSettings.Find(_owner.Merge(_defaults, _readScopes, (_scope, _values)), key));
		}

		public void Update(string key, object? value)
		{
			var token = value == null ? JValue.CreateNull() : JToken.FromObject(value, DynamicSettings.Serializer);
			// A fresh clone each time the action runs, so the working copy and the committed copy
			// never share a token.
			Change(a => DynamicSettings.Set(a, key, token.DeepClone()));
		}

		public void Delete(string key, DeleteOptions options = DeleteOptions.None)
		{
			// Removes the key from this scope only; a value from defaults, the file or another
			// read scope shows through afterwards.
			Change(a => DynamicSettings.Find(a, key)?.Parent?.Remove());
		}

		public void Merge(string json)
		{
			var source = JObject.Parse(json);
			// Invalid JSON throws here, at the call, not at commit; MergeInto clones values out of
			// source, so it can be replayed.
			Change(a => DynamicSettings.MergeInto(a, source));
		}

		public string[] GetAllRootKeys()
		{
			// Only this scope's saved and pending keys, not those of the merged layers.
			return _values.Properties().Select(a => a.Name).ToArray();
		}

		public Task CommitAsync(CancellationToken cancellationToken = default)
		{
			// Taken and cleared before the commit runs, so a failed commit loses them from the
			// list while _values still holds them; a commit with no changes still writes the row
			// and notifies subscribers.
			var changes = _changes.ToArray();
			_changes.Clear();
			return _owner.SaveAsync(_scope, a => { foreach (var change in changes) change(a); }, cancellationToken);
		}

		public void Dispose()
		{
			// Drops uncommitted changes; nothing is written.
			_changes.Clear();
		}

		private void Change(Action<JObject> change)
		{
			change(_values);
			_changes.Add(change);
		}
	}
}

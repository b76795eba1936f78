/*
 * Keeps converted values in a dictionary keyed by TKey, over one document type of
 * DocumentDatabase. One async lock is held by every public read and write, so loading, refreshing
 * and updating the cache never overlap. GetCacheAsync loads or refreshes lazily on each read.
 * RefreshAsync reads only metadata, drops keys gone from the database and refetches the ids whose
 * timestamp or updated time differ. Batches convert values to documents, run them in one
 * transaction and change the cache only if it has been loaded.
 */
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.Profiling;

namespace Oblatix.ManicTime.Shared.DocumentDb;

/// <summary>
/// The documents of one type held in memory: the first read loads them all; once the configuration's
/// cacheExpireAfter has passed, the next read compares each document's timestamp and updated time with the
/// database and loads only what changed there (so changes made by another server on the same database show).
/// Writes go to the database first and then to the cache.
/// </summary>
public class DocumentDatabaseWithCaching<TDocument, TKey, TValue>
	where TKey : notnull
{
	private readonly DocumentDatabase _documentDatabase;
	private readonly DocumentDatabaseWithCachingConfiguration<TDocument, TKey, TValue> _configuration;
	private readonly AsyncLock _lock = new();
	/// <summary>
	/// Null until the first read; writes before then leave it null and the first read loads
	/// everything.
	/// </summary>
	private Dictionary<TKey, TValue>? _cache;
	/// <summary>
	/// When the cache was last loaded or refreshed, measured against CacheExpireAfter.
	/// </summary>
	private DateTime _checkedUtcTime;

	public DocumentDatabaseWithCaching(DocumentDatabase documentDatabase, DocumentDatabaseWithCachingConfiguration<TDocument, TKey, TValue> configuration)
	{
		_documentDatabase = documentDatabase;
		_configuration = configuration;
	}

	public async Task<TValue[]> GetAllAsync(CancellationToken cancellationToken)
	{
		using (Profiler.Task("DocumentDatabaseWithCaching.GetAllAsync"))
		using (await _lock.LockAsync(cancellationToken).ConfigureAwait(false))
		{
			var cache = await GetCacheAsync(cancellationToken).ConfigureAwait(false);
			return cache.Values.ToArray();
		}
	}

	/// <summary>The value with the key; one the cache does not hold yet (saved by another server since the last check) is read from the database.</summary>
	public async Task<TValue?> GetSingleAsync(TKey id, CancellationToken cancellationToken)
	{
		using (Profiler.Task("DocumentDatabaseWithCaching.GetSingleAsync"))
		using (await _lock.LockAsync(cancellationToken).ConfigureAwait(false))
		{
			var cache = await GetCacheAsync(cancellationToken).ConfigureAwait(false);
			if (cache.TryGetValue(id, out var value))
			{
				return value;
			}

			// A miss asks the database by id; a found value is added to the cache for later reads.
			var documents = await _documentDatabase.GetAsync<TDocument>(DocumentQuery.ByIds(_configuration.ConvertIdFrom(id)), cancellationToken).ConfigureAwait(false);
			foreach (var document in documents)
			{
				value = _configuration.ConvertResultFromDocument(document);
				cache[_configuration.IdFromResult(value)] = value;
				return value;
			}

			// Nothing stored under the id: default, which is null for reference types.
			return default;
		}
	}

	public async Task<TValue> CreateAsync(TValue value, CancellationToken cancellationToken)
	{
		var result = await ExecuteBatchAsync(new[] { DocumentDatabaseBatchCommand.Create(value) }, cancellationToken).ConfigureAwait(false);
		return result[0];
	}

	public async Task<TValue> UpdateAsync(TValue value, CancellationToken cancellationToken)
	{
		var result = await ExecuteBatchAsync(new[] { DocumentDatabaseBatchCommand.Update(value) }, cancellationToken).ConfigureAwait(false);
		return result[0];
	}

	public Task DeleteAsync(TValue value, CancellationToken cancellationToken)
	{
		// A delete adds no result, so the returned array is empty.
		return ExecuteBatchAsync(new[] { DocumentDatabaseBatchCommand.Delete(value) }, cancellationToken);
	}

	/// <summary>Runs the commands in one transaction; returns the created and updated values in command order.</summary>
	public async Task<TValue[]> ExecuteBatchAsync(DocumentDatabaseBatchCommand<TValue>[] commands, CancellationToken cancellationToken)
	{
		using (Profiler.Task("DocumentDatabaseWithCaching.ExecuteBatchAsync"))
		using (await _lock.LockAsync(cancellationToken).ConfigureAwait(false))
		{
			var documentCommands = commands
				.Select(a => new DocumentDatabaseBatchCommand<TDocument>(a.CommandType, _configuration.ConvertToDocument(a.Document)))
				.ToArray();
			var documents = await _documentDatabase.ExecuteBatchAsync(documentCommands, cancellationToken).ConfigureAwait(false);
			var results = documents.Select(_configuration.ConvertResultFromDocument).ToArray();

			// An unloaded cache is left alone; its first load will read these writes from the
			// database.
			if (_cache != null)
			{
				// Deletes are applied before results are added, so a key deleted and then written
				// in the same batch stays cached.
				foreach (var command in commands.Where(a => a.CommandType == DocumentDatabaseBatchCommandType.Delete))
				{
					_cache.Remove(_configuration.IdFromResult(command.Document));
				}

				foreach (var result in results)
				{
					_cache[_configuration.IdFromResult(result)] = result;
				}
			}

			return results;
		}
	}

	private async Task<Dictionary<TKey, TValue>> GetCacheAsync(CancellationToken cancellationToken)
	{
		// Taken before the database read, so the next expiry counts from when the data was read.
		var utcNow = DateTime.UtcNow;
		if (_cache == null)
		{
			var documents = await _documentDatabase.GetAsync<TDocument>(DocumentQuery.All, cancellationToken).ConfigureAwait(false);
			_cache = documents
				.Select(_configuration.ConvertResultFromDocument)
				.ToDictionary(_configuration.IdFromResult);
			_checkedUtcTime = utcNow;
		}
		else if (utcNow - _checkedUtcTime >= _configuration.CacheExpireAfter)
		{
			await RefreshAsync(_cache, cancellationToken).ConfigureAwait(false);
			_checkedUtcTime = utcNow;
		}

		return _cache;
	}

	private async Task RefreshAsync(Dictionary<TKey, TValue> cache, CancellationToken cancellationToken)
	{
		using (Profiler.Task("DocumentDatabaseWithCaching.RefreshAsync"))
		{
			var stored = await _documentDatabase.GetMetadataAsync<TDocument>(cancellationToken).ConfigureAwait(false);
			var storedKeys = new HashSet<TKey>();
			var changedIds = new List<string>();
			foreach (var metadata in stored)
			{
				var key = _configuration.ConvertId(metadata.Id);
				storedKeys.Add(key);
				// A value is refetched when it is not cached, its timestamp differs from the
				// stored string parsed, or its updated time differs at millisecond precision.
				if (!cache.TryGetValue(key, out var value)
					|| !Equals(_configuration.TimestampFromResult(value), RandomSequence.Parse(metadata.Timestamp))
					|| ToMilliseconds(_configuration.UpdatedUtcTimeFromResult(value)) != ToMilliseconds(metadata.UpdatedUtcTime))
				{
					changedIds.Add(metadata.Id);
				}
			}

			// ToArray takes the keys first, since removing from the dictionary while enumerating
			// Keys would throw.
			foreach (var key in cache.Keys.Where(a => !storedKeys.Contains(a)).ToArray())
			{
				cache.Remove(key);
			}

			if (changedIds.Count > 0)
			{
				// All changed ids are fetched in one query.
				var documents = await _documentDatabase.GetAsync<TDocument>(DocumentQuery.ByIds(changedIds.ToArray()), cancellationToken).ConfigureAwait(false);
				foreach (var document in documents)
				{
					var value = _configuration.ConvertResultFromDocument(document);
					cache[_configuration.IdFromResult(value)] = value;
				}
			}
		}
	}

	/// <summary>The database keeps times to the millisecond.</summary>
	private static long ToMilliseconds(DateTime time)
	{
		// TicksPerMillisecond is 10,000, so 10,004 and 19,999 ticks both give 1 and compare equal;
		// sub-millisecond ticks kept in memory would otherwise look changed on every refresh.
		return time.Ticks / TimeSpan.TicksPerMillisecond;
	}
}

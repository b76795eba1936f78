using System.Data;
using LinqToDB;
using LinqToDB.Async;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Shared.AsyncHelpers;

namespace Oblatix.ManicTime.Shared.DocumentDb;

/// <summary>
/// The documents of one type in the Documents table, read all at once and kept in memory until
/// <see cref="DocumentDatabaseWithCachingConfiguration{TDocument,TId,TResult}.CacheExpireAfter"/> or a change.
/// </summary>
public class DocumentDatabaseWithCaching<TDocument, TId, TResult>
	where TId : notnull
{
	private readonly DocumentDatabaseWithCachingConfiguration<TDocument, TId, TResult> _configuration;
	private readonly AsyncLock _lock = new();
	private Dictionary<TId, TResult>? _cache;
	private DateTime _cacheTime;

	public DocumentDatabaseWithCaching(DocumentDatabaseWithCachingConfiguration<TDocument, TId, TResult> configuration)
	{
		_configuration = configuration;
	}

	private DocumentConfiguration<TDocument> DocumentConfiguration => _configuration.DocumentConfiguration;

	public async Task<TResult[]> GetAllAsync(CancellationToken cancellationToken)
	{
		return (await GetCacheAsync(cancellationToken).ConfigureAwait(false)).Values.ToArray();
	}

	public async Task<TResult?> GetSingleAsync(TId id, CancellationToken cancellationToken)
	{
		return (await GetCacheAsync(cancellationToken).ConfigureAwait(false)).GetValueOrDefault(id);
	}

	public async Task<TResult?> CreateAsync(TResult document, CancellationToken cancellationToken)
	{
		return (await ExecuteBatchAsync(new[] { DocumentDatabaseBatchCommand.Create(document) }, cancellationToken).ConfigureAwait(false)).SingleOrDefault();
	}

	public async Task<TResult?> UpdateAsync(TResult document, CancellationToken cancellationToken)
	{
		return (await ExecuteBatchAsync(new[] { DocumentDatabaseBatchCommand.Update(document) }, cancellationToken).ConfigureAwait(false)).SingleOrDefault();
	}

	public async Task DeleteAsync(TResult document, CancellationToken cancellationToken)
	{
		await ExecuteBatchAsync(new[] { DocumentDatabaseBatchCommand.Delete(document) }, cancellationToken).ConfigureAwait(false);
	}

	/// <summary>Runs the commands in one transaction; returns the created and updated documents as stored.</summary>
	public async Task<TResult[]> ExecuteBatchAsync(DocumentDatabaseBatchCommand<TResult>[] commands, CancellationToken cancellationToken)
	{
		var documentType = DocumentConfiguration.DocumentType;
		using (await _lock.LockAsync(cancellationToken).ConfigureAwait(false))
		{
			var result = await Platform.Current.OnDatabaseContextAsync(async a =>
			{
				var db = a.DataConnectionAdapter;
				await using var transaction = await db.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
				var saved = new List<TResult>();
				var nextId = (await db.GetTable<DocumentRecord>().Where(b => b.DocumentType == documentType).MaxAsync(b => (int?)b.Id, cancellationToken).ConfigureAwait(false) ?? 0) + 1;
				foreach (var command in commands)
				{
					var document = _configuration.ToDocument(command.Document);
					var id = DocumentConfiguration.GetId(document);
					var existing = id == 0 ? null : await db.GetTable<DocumentRecord>().FirstOrDefaultAsync(b => b.DocumentType == documentType && b.Id == id, cancellationToken).ConfigureAwait(false);
					switch (command.Type)
					{
						case DocumentDatabaseBatchCommandType.Delete:
							await db.GetTable<DocumentRecord>().DeleteAsync(b => b.DocumentType == documentType && b.Id == id, cancellationToken).ConfigureAwait(false);
							continue;
						case DocumentDatabaseBatchCommandType.Update when existing == null || existing.Timestamp != DocumentConfiguration.GetTimestamp(document):
							throw new DBConcurrencyException($"{documentType} {id} was changed or deleted.");
						case DocumentDatabaseBatchCommandType.Create when existing != null:
							throw new DuplicateNameException($"{documentType} {id} exists.");
					}

					var record = new DocumentRecord
					{
						DocumentType = documentType,
						Id = id == 0 ? nextId++ : id,
						Owner = DocumentConfiguration.GetOwner(document),
						Key = DocumentConfiguration.GetKey(document),
						Timestamp = DocumentConfiguration.NextTimestamp(existing?.Timestamp),
						UpdatedUtcTime = DocumentConfiguration.UpdateUpdatedUtcTime || DocumentConfiguration.GetUpdatedUtcTime == null ? Clock.DateTimeUtcNow() : DocumentConfiguration.GetUpdatedUtcTime(document),
						Content = Serialize(document)
					};
					await db.InsertOrReplaceAsync(record, token: cancellationToken).ConfigureAwait(false);
					saved.Add(_configuration.FromDocument(Deserialize(record)));
				}

				await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
				return saved.ToArray();
			}, forceNonReadOnlyContext: true).ConfigureAwait(false);

			_cache = null;
			return result;
		}
	}

	private async Task<Dictionary<TId, TResult>> GetCacheAsync(CancellationToken cancellationToken)
	{
		using (await _lock.LockAsync(cancellationToken).ConfigureAwait(false))
		{
			if (_cache == null || Clock.DateTimeUtcNow() - _cacheTime > _configuration.CacheExpireAfter)
			{
				var documentType = DocumentConfiguration.DocumentType;
				var records = await Platform.Current.OnDatabaseContextAsync(a => a.DataConnectionAdapter.GetTable<DocumentRecord>().Where(b => b.DocumentType == documentType).ToArrayAsync(cancellationToken)).ConfigureAwait(false);
				_cache = records.Select(a => _configuration.FromDocument(Deserialize(a))).ToDictionary(_configuration.GetId);
				_cacheTime = Clock.DateTimeUtcNow();
			}

			return _cache;
		}
	}

	private string Serialize(TDocument document)
	{
		var json = JObject.FromObject(document!, JsonSerializer.CreateDefault());
		foreach (var property in json.Properties().Where(a => DocumentConfiguration.NotSerialized.Contains(a.Name)).ToArray())
		{
			property.Remove();
		}

		return json.ToString(Formatting.None);
	}

	private TDocument Deserialize(DocumentRecord record)
	{
		var document = JsonConvert.DeserializeObject<TDocument>(record.Content)!;
		return DocumentConfiguration.UpdateDocumentMetadata(document, new DocumentMetadata
		{
			Id = record.Id.ToString(),
			Owner = record.Owner,
			Key = record.Key,
			Timestamp = record.Timestamp,
			UpdatedUtcTime = record.UpdatedUtcTime
		});
	}
}

/*
 * Stores documents of each configured type as rows of the Documents table and turns rows back into
 * documents through that type's DocumentConfiguration. Configure keeps one configuration per CLR
 * type. Every read, delete and batch looks that configuration up first and throws if none was
 * given. Reads build one query filtered by document type and optional ids, then deserialize each
 * row and stamp the row's metadata into the document. Creates and updates run inside
 * ExecuteBatchAsync's transaction and both pass through Store, which computes the indexed columns,
 * hands the document its new metadata and serializes it last.
 */
using System.Collections.Concurrent;
using System.Data;
using LinqToDB;
using LinqToDB.Async;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Shared.DatabaseInitialization;
using Oblatix.ManicTime.Shared.Profiling;

namespace Oblatix.ManicTime.Shared.DocumentDb;

/// <summary>
/// JSON documents in the server database: one row a document in the Documents table, keyed by document type and id.
/// Each document type is described by a <see cref="DocumentConfiguration{T}"/> given to <see cref="Configure{T}"/>.
/// </summary>
public class DocumentDatabase
{
	/// <summary>
	/// Name and version under which DatabaseUpgrades records this schema; the upgrade step below
	/// does not branch on fromVersion.
	/// </summary>
	private const string SchemaName = "Document";
	private const int SchemaVersion = 1;

	private readonly DatabaseUpgrades _databaseUpgrades;
	/// <summary>
	/// Keyed by the document's CLR type, each value is the DocumentConfiguration&lt;T&gt; for that
	/// type, kept as object and cast back in GetConfiguration.
	/// </summary>
	private readonly ConcurrentDictionary<Type, object> _configurations = new();

	public DocumentDatabase(DatabaseUpgrades databaseUpgrades)
	{
		_databaseUpgrades = databaseUpgrades;
	}

	/// <summary>The database the documents are kept in: the one server database.</summary>
	public string ConnectionInfoKey => "Server";

	/// <summary>Brings the document schema (the unique index of computed keys) to its version and records the upgrade in <see cref="DatabaseUpgrades"/>.</summary>
	public Task InitializeAsync(CancellationToken cancellationToken)
	{
		return _databaseUpgrades.UpgradeAsync(ConnectionInfoKey, SchemaName, SchemaVersion, async (context, fromVersion) =>
		{
			// IF NOT EXISTS lets the statement run again without error; the index makes a second
			// document of the same type with an equal Key fail its insert or update.
			await context.DataConnectionAdapter.ExecuteAsync(
				"CREATE UNIQUE INDEX IF NOT EXISTS IX_Documents_Key ON Documents (DocumentType, Key)", cancellationToken).ConfigureAwait(false);
		}, cancellationToken);
	}

	public void Configure<T>(DocumentConfiguration<T> configuration)
	{
		// A later call for the same T replaces the earlier configuration.
		_configurations[typeof(T)] = configuration;
	}

	public async Task<T[]> GetAsync<T>(DocumentQuery query, CancellationToken cancellationToken)
	{
		using (Profiler.Task("DocumentDatabase.GetAsync"))
		{
			var configuration = GetConfiguration<T>();
			var records = await Platform.Current.OnDatabaseContextAsync(context =>
					Query(context.DataConnectionAdapter, configuration, query).ToArrayAsync(cancellationToken))
				.ConfigureAwait(false);
			// Rows are read inside the database callback and deserialized after it returns; ids
			// that match no row are simply absent from the result.
			return records.Select(a => Load(configuration, a)).ToArray();
		}
	}

	/// <summary>The metadata of every document of the type, without the content: what a cache compares with what it holds.</summary>
	public async Task<DocumentMetadata[]> GetMetadataAsync<T>(CancellationToken cancellationToken)
	{
		using (Profiler.Task("DocumentDatabase.GetMetadataAsync"))
		{
			var configuration = GetConfiguration<T>();
			var records = await Platform.Current.OnDatabaseContextAsync(context =>
					Query(context.DataConnectionAdapter, configuration, DocumentQuery.All)
						.Select(a => new DocumentRecord { Id = a.Id, Owner = a.Owner, Timestamp = a.Timestamp, UpdatedUtcTime = a.UpdatedUtcTime })
						.ToArrayAsync(cancellationToken))
				.ConfigureAwait(false);
			return records.Select(CreateMetadata).ToArray();
		}
	}

	/// <summary>Saves a document loaded before; a document changed or deleted since (its timestamp differs) throws <see cref="DBConcurrencyException"/>.</summary>
	public async Task<T> UpdateAsync<T>(T document, CancellationToken cancellationToken)
	{
		// Goes through the batch so it gets the same transaction and timestamp check; one update
		// command yields exactly one result.
		var result = await ExecuteBatchAsync(new[] { DocumentDatabaseBatchCommand.Update(document) }, cancellationToken).ConfigureAwait(false);
		return result[0];
	}

	/// <summary>
	/// Unlike a batch delete this takes a query: DocumentQuery.All removes every document of the
	/// type, and no timestamp is checked.
	/// </summary>
	public async Task DeleteAsync<T>(DocumentQuery query, CancellationToken cancellationToken)
	{
		using (Profiler.Task("DocumentDatabase.DeleteAsync"))
		{
			var configuration = GetConfiguration<T>();
			await Platform.Current.OnDatabaseContextAsync(context =>
					Query(context.DataConnectionAdapter, configuration, query).DeleteAsync(cancellationToken))
				.ConfigureAwait(false);
		}
	}

	/// <summary>Runs the commands in one transaction; returns the created and updated documents, with their metadata, in command order.</summary>
	public async Task<T[]> ExecuteBatchAsync<T>(DocumentDatabaseBatchCommand<T>[] commands, CancellationToken cancellationToken)
	{
		using (Profiler.Task("DocumentDatabase.ExecuteBatchAsync"))
		{
			// Looked up before the empty check, so an unconfigured type throws even for an empty
			// batch.
			var configuration = GetConfiguration<T>();
			if (commands.Length == 0)
			{
				return Array.Empty<T>();
			}

			return await Platform.Current.OnDatabaseContextAsync(async context =>
			{
				var connection = context.DataConnectionAdapter;
				// Only creates and updates add results, so with deletes present the indices stop
				// matching the commands: [Create, Delete, Update] returns two documents.
				var results = new List<T>();
				// If any command throws, the transaction is disposed without commit, rolling back
				// the commands already run.
				await using var transaction = await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
				foreach (var command in commands)
				{
					switch (command.CommandType)
					{
						case DocumentDatabaseBatchCommandType.Create:
							results.Add(await CreateAsync(connection, configuration, command.Document, cancellationToken).ConfigureAwait(false));
							break;
						case DocumentDatabaseBatchCommandType.Update:
							results.Add(await UpdateAsync(connection, configuration, command.Document, cancellationToken).ConfigureAwait(false));
							break;
						case DocumentDatabaseBatchCommandType.Delete:
							// Deletes by id alone: no timestamp check, and a missing row is not an
							// error.
							var id = configuration.GetId(command.Document);
							await connection.Documents
								.Where(a => a.DocumentType == configuration.DocumentType && a.Id == id)
								.DeleteAsync(cancellationToken)
								.ConfigureAwait(false);
							break;
					}
				}

				await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
				return results.ToArray();
			}).ConfigureAwait(false);
		}
	}

	private static async Task<T> CreateAsync<T>(DataConnectionAdapter connection, DocumentConfiguration<T> configuration, T document, CancellationToken cancellationToken)
	{
		// With a sequence, the document's own id is ignored and the next number is formatted
		// invariantly, e.g. 42 becomes "42".
		var id = configuration.UsesSequence
			? (await NextIdAsync(connection, configuration.DocumentType, cancellationToken).ConfigureAwait(false)).ToString(System.Globalization.CultureInfo.InvariantCulture)
			: configuration.GetId(document);
		var record = new DocumentRecord
		{
			DocumentType = configuration.DocumentType,
			Id = id,
			Timestamp = configuration.NextTimestamp(null)
		};
		document = Store(configuration, document, record);
		// A duplicate (DocumentType, Id) or Key makes the insert throw and aborts the whole batch.
		await connection.InsertAsync(record, token: cancellationToken).ConfigureAwait(false);
		return document;
	}

	private static async Task<T> UpdateAsync<T>(DataConnectionAdapter connection, DocumentConfiguration<T> configuration, T document, CancellationToken cancellationToken)
	{
		var id = configuration.GetId(document);
		var stored = await connection.Documents
			.Where(a => a.DocumentType == configuration.DocumentType && a.Id == id)
			.Select(a => new { a.Timestamp })
			.FirstOrDefaultAsync(cancellationToken)
			.ConfigureAwait(false);
		// Without HasTimestamp only existence is checked, so the later save wins; with it the
		// document must carry the stored timestamp unchanged.
		if (stored == null || (configuration.HasTimestamp && stored.Timestamp != configuration.GetTimestamp(document)))
		{
			throw new DBConcurrencyException($"{configuration.DocumentType} {id} was changed or deleted.");
		}

		var record = new DocumentRecord
		{
			DocumentType = configuration.DocumentType,
			Id = id,
			Timestamp = configuration.NextTimestamp(stored.Timestamp)
		};
		document = Store(configuration, document, record);
		// Updates the row by its primary key (DocumentType, Id), writing every column of the new
		// record.
		await connection.UpdateAsync(record, token: cancellationToken).ConfigureAwait(false);
		return document;
	}

	/// <summary>Fills the record's computed columns and content from the document, which first takes the new metadata.</summary>
	private static T Store<T>(DocumentConfiguration<T> configuration, T document, DocumentRecord record)
	{
		// Owner, Key and UpdatedUtcTime are taken from the document before its metadata is
		// replaced, and Content is serialized after, so the stored JSON already holds the new
		// timestamp.
		record.Owner = configuration.GetOwner(document);
		record.Key = configuration.GetKey(document);
		record.UpdatedUtcTime = configuration.GetUpdatedUtcTime(document, DateTime.UtcNow);
		document = configuration.UpdateDocumentMetadata(document, CreateMetadata(record));
		record.Content = configuration.Serialize(document);
		return document;
	}

	/// <summary>
	/// Increments first and reads back: LastId 5 becomes 6 and 6 is returned; a type with no row
	/// yet gets a row with LastId 1 and id 1.
	/// </summary>
	private static async Task<long> NextIdAsync(DataConnectionAdapter connection, string documentType, CancellationToken cancellationToken)
	{
		var sequences = connection.GetTable<DocumentSequence>();
		var updated = await sequences
			.Where(a => a.DocumentType == documentType)
			.Set(a => a.LastId, a => a.LastId + 1)
			.UpdateAsync(cancellationToken)
			.ConfigureAwait(false);
		if (updated == 0)
		{
			await connection.InsertAsync(new DocumentSequence { DocumentType = documentType, LastId = 1 }, token: cancellationToken).ConfigureAwait(false);
			return 1;
		}

		return await sequences.Where(a => a.DocumentType == documentType).Select(a => a.LastId).FirstAsync(cancellationToken).ConfigureAwait(false);
	}

	private static IQueryable<DocumentRecord> Query<T>(DataConnectionAdapter connection, DocumentConfiguration<T> configuration, DocumentQuery query)
	{
		var records = connection.Documents.Where(a => a.DocumentType == configuration.DocumentType);
		if (query.Ids != null)
		{
			var ids = query.Ids;
			// Ids is copied to a local for the query expression; an empty array matches no rows,
			// while null leaves every row of the type.
			records = records.Where(a => ids.Contains(a.Id));
		}

		return records;
	}

	private static T Load<T>(DocumentConfiguration<T> configuration, DocumentRecord record)
	{
		// Metadata from the row overwrites whatever the content says, so columns are what the
		// caller sees.
		return configuration.UpdateDocumentMetadata(configuration.Deserialize(record.Content), CreateMetadata(record));
	}

	private static DocumentMetadata CreateMetadata(DocumentRecord record)
	{
		return new DocumentMetadata
		{
			Id = record.Id,
			Owner = record.Owner,
			Timestamp = record.Timestamp,
			UpdatedUtcTime = DateTime.SpecifyKind(record.UpdatedUtcTime, DateTimeKind.Utc)
		};
	}

	private DocumentConfiguration<T> GetConfiguration<T>()
	{
		// The cast holds because Configure stores DocumentConfiguration<T> under typeof(T).
		return _configurations.TryGetValue(typeof(T), out var configuration)
			? (DocumentConfiguration<T>)configuration
			: throw new InvalidOperationException($"Documents of type {typeof(T).Name} are not configured.");
	}
}

namespace Oblatix.ManicTime.Shared.DocumentDb;

/// <summary>
/// Makes cached stores that share the one DocumentDatabase.
/// </summary>
public class DocumentDatabaseWithCachingFactory
{
	private readonly DocumentDatabase _documentDatabase;

	public DocumentDatabaseWithCachingFactory(DocumentDatabase documentDatabase)
	{
		_documentDatabase = documentDatabase;
	}

	/// <summary>Configures the document type in the <see cref="DocumentDatabase"/> and returns a cached store over it.</summary>
	public DocumentDatabaseWithCaching<TDocument, TKey, TValue> Create<TDocument, TKey, TValue>(DocumentDatabaseWithCachingConfiguration<TDocument, TKey, TValue> configuration)
		where TKey : notnull
	{
		// A later Create for the same document type replaces the earlier configuration in the
		// shared database.
		_documentDatabase.Configure(configuration.Configuration);
		return new DocumentDatabaseWithCaching<TDocument, TKey, TValue>(_documentDatabase, configuration);
	}
}

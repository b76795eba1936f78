namespace Oblatix.ManicTime.Shared.DocumentDb;

/// <summary>A document store whose callers work with <typeparamref name="TResult"/> and ids of type <typeparamref name="TId"/>.</summary>
public class DocumentDatabaseWithCachingConfiguration<TDocument, TId, TResult>
	where TId : notnull
{
	public DocumentDatabaseWithCachingConfiguration(DocumentConfiguration<TDocument> documentConfiguration, Func<TResult, TDocument> toDocument, Func<TDocument, TResult> fromDocument, Func<TId, string> formatId, Func<TResult, TId> getId, TimeSpan cacheExpireAfter)
	{
		DocumentConfiguration = documentConfiguration;
		ToDocument = toDocument;
		FromDocument = fromDocument;
		FormatId = formatId;
		GetId = getId;
		CacheExpireAfter = cacheExpireAfter;
	}

	public DocumentConfiguration<TDocument> DocumentConfiguration { get; }

	public Func<TResult, TDocument> ToDocument { get; }

	public Func<TDocument, TResult> FromDocument { get; }

	public Func<TId, string> FormatId { get; }

	public Func<TResult, TId> GetId { get; }

	public TimeSpan CacheExpireAfter { get; }
}

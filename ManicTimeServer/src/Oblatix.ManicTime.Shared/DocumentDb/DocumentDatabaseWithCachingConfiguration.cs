namespace Oblatix.ManicTime.Shared.DocumentDb;

/// <summary>
/// Builds the configuration with its type arguments inferred. idFromResult must give ConvertId of
/// the value's document id, or a refresh drops the value as not stored and reloads it each time.
/// </summary>
public static class DocumentDatabaseWithCachingConfiguration
{
	/// <summary>
	/// Describes a cached store of <typeparamref name="TValue"/>s kept as <typeparamref name="TDocument"/>s with ids of type <typeparamref name="TKey"/>:
	/// the document configuration, the conversions between values and documents and between keys and document ids, the id,
	/// timestamp and updated time of a value, and how long the cache is trusted before it is checked against the database.
	/// </summary>
	public static DocumentDatabaseWithCachingConfiguration<TDocument, TKey, TValue> Create<TDocument, TKey, TValue>(
		DocumentConfiguration<TDocument> configuration,
		Func<TValue, TDocument> convertToDocument,
		Func<string, TKey> convertId,
		Func<TDocument, TValue> convertResultFromDocument,
		Func<TKey, string> convertIdFrom,
		Func<TValue, TKey> idFromResult,
		Func<TValue, RandomSequence?> timestampFromResult,
		Func<TValue, DateTime> updatedUtcTimeFromResult,
		TimeSpan cacheExpireAfter)
		where TKey : notnull
	{
		return new DocumentDatabaseWithCachingConfiguration<TDocument, TKey, TValue>(configuration, convertToDocument, convertId, convertResultFromDocument,
			convertIdFrom, idFromResult, timestampFromResult, updatedUtcTimeFromResult, cacheExpireAfter);
	}
}

namespace Oblatix.ManicTime.Shared.DocumentDb;

public static class DocumentDatabaseWithCachingConfiguration
{
	public static DocumentDatabaseWithCachingConfiguration<TDocument, TId, TResult> Create<TDocument, TId, TResult>(
		DocumentConfiguration<TDocument> configuration,
		Func<TResult, TDocument> convertToDocument,
		Func<string, TId> convertId,
		Func<TDocument, TResult> convertResultFromDocument,
		Func<TId, string> convertIdFrom,
		Func<TResult, TId> idFromResult,
		Func<TResult, RandomSequence> timestampFromResult,
		Func<TResult, DateTime> updatedUtcTimeFromResult,
		TimeSpan cacheExpireAfter)
		where TId : notnull
	{
		return new DocumentDatabaseWithCachingConfiguration<TDocument, TId, TResult>(configuration, convertToDocument, convertResultFromDocument, convertIdFrom, idFromResult, cacheExpireAfter);
	}

	public static DocumentDatabaseWithCachingConfiguration<TDocument, TId, TResult> Create<TDocument, TId, TResult>(
		DocumentConfiguration<TDocument> documentConfiguration,
		Func<TDocument, TResult> createKey,
		Func<string, TId> convertKey,
		Func<TResult, TDocument> createDocument,
		Func<TId, string> convertId,
		Func<TResult, TId> getId,
		Func<TResult, RandomSequence> getTimestamp,
		Func<TResult, DateTime> getUpdatedUtcTime,
		TimeSpan refreshInterval)
		where TId : notnull
	{
		return new DocumentDatabaseWithCachingConfiguration<TDocument, TId, TResult>(documentConfiguration, createDocument, createKey, convertId, getId, refreshInterval);
	}
}

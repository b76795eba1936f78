/*
 * Holds, unchanged, everything a DocumentDatabaseWithCaching needs for one value type. The
 * document configuration is what the factory registers with DocumentDatabase. The conversions let
 * the cache write values and read them back. The key function names its dictionary entries, and
 * the timestamp and updated time are what refresh compares with stored metadata.
 */
namespace Oblatix.ManicTime.Shared.DocumentDb;

/// <summary>See <see cref="DocumentDatabaseWithCachingConfiguration.Create{TDocument,TKey,TValue}"/>.</summary>
public class DocumentDatabaseWithCachingConfiguration<TDocument, TKey, TValue>
	where TKey : notnull
{
	public DocumentDatabaseWithCachingConfiguration(
		DocumentConfiguration<TDocument> configuration,
		Func<TValue, TDocument> convertToDocument,
		Func<string, TKey> convertId,
		Func<TDocument, TValue> convertResultFromDocument,
		Func<TKey, string> convertIdFrom,
		Func<TValue, TKey> idFromResult,
		Func<TValue, RandomSequence?> timestampFromResult,
		Func<TValue, DateTime> updatedUtcTimeFromResult,
		TimeSpan cacheExpireAfter)
	{
		Configuration = configuration;
		ConvertToDocument = convertToDocument;
		ConvertId = convertId;
		ConvertResultFromDocument = convertResultFromDocument;
		ConvertIdFrom = convertIdFrom;
		IdFromResult = idFromResult;
		TimestampFromResult = timestampFromResult;
		UpdatedUtcTimeFromResult = updatedUtcTimeFromResult;
		CacheExpireAfter = cacheExpireAfter;
	}

	public DocumentConfiguration<TDocument> Configuration { get; }

	public Func<TValue, TDocument> ConvertToDocument { get; }

	/// <summary>A document id to its key.</summary>
	public Func<string, TKey> ConvertId { get; }

	public Func<TDocument, TValue> ConvertResultFromDocument { get; }

	/// <summary>A key to its document id.</summary>
	public Func<TKey, string> ConvertIdFrom { get; }

	/// <summary>
	/// Must give the same key as ConvertId does for the stored id; otherwise refresh treats the
	/// value as changed each time.
	/// </summary>
	public Func<TValue, TKey> IdFromResult { get; }

	public Func<TValue, RandomSequence?> TimestampFromResult { get; }

	public Func<TValue, DateTime> UpdatedUtcTimeFromResult { get; }

	/// <summary>
	/// Checked only on reads; zero makes every read consult the database.
	/// </summary>
	public TimeSpan CacheExpireAfter { get; }
}

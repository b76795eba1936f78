namespace Oblatix.ManicTime.Shared.DocumentDb;

public class DocumentDatabaseWithCachingFactory
{
	public DocumentDatabaseWithCaching<TDocument, TId, TResult> Create<TDocument, TId, TResult>(DocumentDatabaseWithCachingConfiguration<TDocument, TId, TResult> configuration)
		where TId : notnull
	{
		return new DocumentDatabaseWithCaching<TDocument, TId, TResult>(configuration);
	}
}

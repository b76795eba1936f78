namespace Oblatix.ManicTime.Shared.DocumentDb;

/// <summary>The commands of a batch that a document store runs in one transaction.</summary>
public static class DocumentDatabaseBatchCommand
{
	/// <summary>
	/// The id comes from the type's sequence when the configuration uses one, else from the
	/// document.
	/// </summary>
	public static DocumentDatabaseBatchCommand<T> Create<T>(T document)
	{
		return new DocumentDatabaseBatchCommand<T>(DocumentDatabaseBatchCommandType.Create, document);
	}

	public static DocumentDatabaseBatchCommand<T> Update<T>(T document)
	{
		return new DocumentDatabaseBatchCommand<T>(DocumentDatabaseBatchCommandType.Update, document);
	}

	public static DocumentDatabaseBatchCommand<T> Delete<T>(T document)
	{
		return new DocumentDatabaseBatchCommand<T>(DocumentDatabaseBatchCommandType.Delete, document);
	}
}

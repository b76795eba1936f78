/*
 * Pairs a document with what a batch should do with it; the batch runners read both.
 */
namespace Oblatix.ManicTime.Shared.DocumentDb;

public class DocumentDatabaseBatchCommand<T>
{
	public DocumentDatabaseBatchCommand(DocumentDatabaseBatchCommandType commandType, T document)
	{
		CommandType = commandType;
		Document = document;
	}

	public DocumentDatabaseBatchCommandType CommandType { get; }

	public T Document { get; }
}

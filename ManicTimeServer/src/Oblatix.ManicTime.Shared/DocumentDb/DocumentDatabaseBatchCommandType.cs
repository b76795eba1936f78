/*
 * Which of three operations a batch command performs; ExecuteBatchAsync switches on it.
 */
namespace Oblatix.ManicTime.Shared.DocumentDb;

public enum DocumentDatabaseBatchCommandType
{
	Create,
	Update,
	Delete
}

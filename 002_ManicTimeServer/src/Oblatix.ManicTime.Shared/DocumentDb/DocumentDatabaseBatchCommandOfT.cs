namespace Oblatix.ManicTime.Shared.DocumentDb;

public record DocumentDatabaseBatchCommand<T>(DocumentDatabaseBatchCommandType Type, T Document);

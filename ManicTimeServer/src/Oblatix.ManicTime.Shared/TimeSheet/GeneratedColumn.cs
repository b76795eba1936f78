namespace Oblatix.ManicTime.Shared.TimeSheet;

/// <summary>A grouping column of a built timesheet.</summary>
public record GeneratedColumn(string Name, ColumnType ColumnType);

namespace Oblatix.ManicTime.Shared.Reporting.ActivityReport;

/// <summary>A group (an application, a document, a tag) as all timelines of its type share it, by its key.</summary>
public record ActivityReportCommonGroup(string Key, string Name, string? Color, byte[]? Icon16, byte[]? Icon32);

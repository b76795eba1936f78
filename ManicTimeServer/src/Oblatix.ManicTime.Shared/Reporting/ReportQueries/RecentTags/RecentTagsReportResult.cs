namespace Oblatix.ManicTime.Shared.Reporting.ReportQueries.RecentTags;

/// <summary>A tag combination (its key) used with these notes; a greater <see cref="ChangeSequence"/> was changed later.</summary>
public record RecentTagsReportResult(string TagCombination, string? Notes, int ChangeSequence);

namespace Oblatix.ManicTime.Shared.Reporting.Diagnostics;

/// <summary>How far a report has read the timelines.</summary>
public record ReportProgress(string ReportName, int ProgressPercentage, bool UpToDate, Exception? Exception, TimelineReportProgress[]? Timelines);

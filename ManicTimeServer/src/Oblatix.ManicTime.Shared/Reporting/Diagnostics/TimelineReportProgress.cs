using Oblatix.ManicTime.Shared.Reporting.CommonQueries;

namespace Oblatix.ManicTime.Shared.Reporting.Diagnostics;

/// <summary>How far a report has read a timeline, and what stopped it.</summary>
public record TimelineReportProgress(CommonReportTimeline Timeline, int ProgressPercentage, Exception? Exception);

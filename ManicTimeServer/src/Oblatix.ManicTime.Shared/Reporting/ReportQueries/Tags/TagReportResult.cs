using Oblatix.ManicTime.Shared.Reporting.ActivityReport;

namespace Oblatix.ManicTime.Shared.Reporting.ReportQueries.Tags;

/// <summary>
/// The tag combinations of a tag report, the most time first, and for each (same index) its seconds: the total, then one a
/// column of <see cref="Columns"/> (the first day of each day or week, when the report is totalled by days or weeks).
/// </summary>
public record TagReportResult(ActivityReportCommonGroupList[] Rows, long[][] TotalSeconds, Date[] Columns);

using Oblatix.ManicTime.Shared.Reporting.CommonQueries;

namespace Oblatix.ManicTime.Shared.Reporting.ReportQueries.LastActiveTime;

/// <summary>The first and the last active time on the timelines of <see cref="Query"/>, a row a group of <see cref="GroupBy"/> (a person).</summary>
public record GetLastActiveTimeQuery(GroupByUnit GroupBy, CommonReportQuery Query);

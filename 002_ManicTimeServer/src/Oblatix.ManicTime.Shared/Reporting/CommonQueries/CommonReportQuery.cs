namespace Oblatix.ManicTime.Shared.Reporting.CommonQueries;

/// <summary>What a report reads: its timelines, with their owners.</summary>
public record CommonReportQuery(CommonReportTimeline[] Timelines);

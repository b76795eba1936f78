namespace Oblatix.ManicTime.Shared.Reporting.CommonQueries;

/// <summary>What a report reads: its timelines, with their owners, and the group type they were chosen by.</summary>
public record CommonReportQuery(CommonReportTimeline[] Timelines)
{
	/// <summary>
	/// Null when the timelines were not chosen by a group type.
	/// </summary>
	public ReportGroupType? GroupType { get; init; }
}

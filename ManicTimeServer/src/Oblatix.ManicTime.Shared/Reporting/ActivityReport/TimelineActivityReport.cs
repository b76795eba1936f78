namespace Oblatix.ManicTime.Shared.Reporting.ActivityReport;

/// <summary>A timeline's report as it is now: its groups and tag combinations (group lists) by their row ids.</summary>
public record TimelineActivityReport(string TimelineKey, string PublishKey, IReadOnlyDictionary<int, ReportGroup> Groups, IReadOnlyDictionary<int, ReportGroupList> GroupLists);

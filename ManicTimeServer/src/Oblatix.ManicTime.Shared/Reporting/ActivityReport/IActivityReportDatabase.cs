namespace Oblatix.ManicTime.Shared.Reporting.ActivityReport;

/// <summary>The activities, groups and tag combinations of the timelines, as the reports read them from their change logs.</summary>
public interface IActivityReportDatabase
{
	/// <summary>
	/// Gives the groups and tag combinations of a single timeline; the other members work across
	/// timelines.
	/// </summary>
	IEntityReportDatabase EntityReportDatabase { get; }

	/// <summary>The timeline's report as it is now (<see cref="IEntityReportDatabase.GetReportAsync"/>).</summary>
	Task<TimelineActivityReport?> GetReportAsync(string publishKey, CancellationToken cancellationToken);

	/// <summary>For each of the timelines (by publish key) that has activities, when its first one starts and its last one ends.</summary>
	IAsyncEnumerable<TimelineActivitySummary> GetTimelineActivitySummaries(string[] timelinePublishKeys, CancellationToken cancellationToken);

	/// <summary>The groups of the type with those keys (ignoring case), one a key, in the order of the keys; a key no timeline has is left out.</summary>
	Task<ActivityReportCommonGroup[]> GetCommonGroupsAsync(ReportGroupType groupType, string[] keys, CancellationToken cancellationToken);

	/// <summary>What the reports database is: its engine and version, e.g. "SQLite 3.46.1".</summary>
	Task<string> GetReportsServerInfoAsync(CancellationToken cancellationToken);
}

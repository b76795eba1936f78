namespace Oblatix.ManicTime.Shared.Reporting.ActivityReport;

/// <summary>The groups and tag combinations of a timeline's report (by the timeline's publish key).</summary>
public interface IEntityReportDatabase
{
	/// <summary>The timeline's report; null when there is no timeline of that publish key.</summary>
	Task<TimelineActivityReport?> GetReportAsync(string publishKey, CancellationToken cancellationToken);

	/// <summary>The timeline's tag combinations of these keys (any casing).</summary>
	Task<ReportGroupList[]> GetGroupListsAsync(string publishKey, string[] keys, CancellationToken cancellationToken);

	/// <summary>The timeline's groups of these row ids.</summary>
	Task<ReportGroup[]> GetGroupsAsync(string publishKey, int[] groupIds, CancellationToken cancellationToken);
}

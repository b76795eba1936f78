using Oblatix.ManicTime.Shared.Reporting.ActivityReport.ActivityReader;

namespace Oblatix.ManicTime.Shared.Reporting.ActivityReport;

/// <summary>Activities read at once (by <see cref="Query"/>), with the groups and tag combinations they refer to, all by their row ids.</summary>
public record ActivitiesBatch(
	GetActivitiesQuery Query,
	IReadOnlyDictionary<int, ActivityReportActivity> Activities,
	IDictionary<int, ReportGroup> Groups,
	IReadOnlyDictionary<int, ReportGroupList> GroupLists);

namespace Oblatix.ManicTime.Shared.Reporting.ActivityReport.ActivityReader;

/// <summary>Reads the activities of timelines by time range, with their groups and tag combinations.</summary>
public interface IActivityReader
{
	/// <summary>The activities, by start time.</summary>
	IAsyncEnumerable<ActivityReportActivity> GetAsync(GetActivitiesQuery query, CancellationToken cancellationToken);

	/// <summary>The activities the options keep, by start time.</summary>
	IAsyncEnumerable<ActivityReportActivity> GetAsync(GetActivitiesQuery query, GetActivitiesOptions options, CancellationToken cancellationToken);

	/// <summary>The activities at once, with the groups and tag combinations of their timelines.</summary>
	Task<ActivitiesBatch> GetBatchAsync(GetActivitiesQuery query, CancellationToken cancellationToken);
}

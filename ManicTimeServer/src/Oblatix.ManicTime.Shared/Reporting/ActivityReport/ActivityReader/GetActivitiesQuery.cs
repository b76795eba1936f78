namespace Oblatix.ManicTime.Shared.Reporting.ActivityReport.ActivityReader;

/// <summary>Which activities <see cref="IActivityReader"/> reads.</summary>
public abstract record GetActivitiesQuery
{
	/// <summary>The activities of the timelines (by key) that run between the two local times.</summary>
	public record General(string[] TimelineKeys, DateTime FromTime, DateTime ToTime) : GetActivitiesQuery;
}

namespace Oblatix.ManicTime.Shared.Reporting.ActivityReport.ActivityReader;

/// <summary>How <see cref="IActivityReader"/> reads activities: <see cref="Filter"/> keeps only those it is true for.</summary>
public record GetActivitiesOptions
{
	public static GetActivitiesOptions Default { get; } = new();

	/// <summary>
	/// Null keeps every activity; Default has no filter.
	/// </summary>
	public Func<ActivityReportActivity, bool>? Filter { get; init; }
}

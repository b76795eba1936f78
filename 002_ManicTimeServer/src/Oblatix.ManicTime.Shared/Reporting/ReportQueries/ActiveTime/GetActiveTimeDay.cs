namespace Oblatix.ManicTime.Shared.Reporting.ReportQueries.ActiveTime;

/// <summary>
/// One day of active time of a group of users (computers): the average time of day the users started and ended being
/// active, their active time added up, and the users that were active on the day.
/// </summary>
public record GetActiveTimeDay
{
	public Date Day { get; init; }

	public TimeSpan ActiveAverageStartTime { get; init; }

	public TimeSpan ActiveAverageEndTime { get; init; }

	public TimeSpan ActiveTotalTime { get; init; }

	public int[] ActiveUserIds { get; init; } = Array.Empty<int>();
}

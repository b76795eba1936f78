namespace Oblatix.ManicTime.Shared.Reporting.ReportQueries.ActiveTime;

/// <summary>
/// One day of active time of a group of users (computers): the average time of day the users started and ended being
/// active, their active and away time added up, and the users that were active on the day.
/// </summary>
public record GetActiveTimeDay
{
	public Date Day { get; init; }

	/// <summary>
	/// Averages are times of day, as the time since midnight.
	/// </summary>
	public TimeSpan ActiveAverageStartTime { get; init; }

	public TimeSpan ActiveAverageEndTime { get; init; }

	public TimeSpan ActiveTotalTime { get; init; }

	/// <summary>The gaps between the active times (or, with start to end work time, the time not active in between) added up.</summary>
	public TimeSpan AwayTotalTime { get; init; }

	/// <summary>How many times the users went away during the day (the gaps between their active times).</summary>
	public int AwayCount { get; init; }

	/// <summary>
	/// Defaults to an empty array, giving zero active users.
	/// </summary>
	public int[] ActiveUserIds { get; init; } = Array.Empty<int>();

	/// <summary>
	/// Derived from ActiveUserIds, so a duplicate id is counted twice.
	/// </summary>
	public int NoOfActiveUsers => ActiveUserIds.Length;
}

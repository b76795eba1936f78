using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Shared.Time;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Personal.Dashboard;

/// <summary>
/// One (shifted) day of a user's (or a user's device's) work: the times active at the computer, the work time counted from
/// them (<see cref="Settings.ActiveTimeSource"/>), the time away between them, and the work time expected of the user
/// that day (none on weekends, work-free days and days of leave).
/// </summary>
public record DayWorkSummary(
	DateOnly Date,
	TimeSpanSeconds WorkTime,
	TimeSpanSeconds ExpectedWorkTime,
	TimeSpanSeconds AwayTime,
	DayTimeInterval[] ActiveTimes,
	LeaveType? LeaveType)
{
	/// <summary>
	/// This is the start of the first interval in the array, or null when there are no active
	/// times.
	/// </summary>
	public TimeOnlySeconds? ActiveStart => ActiveTimes.FirstOrDefault()?.Start;

	public TimeOnlySeconds? ActiveEnd => ActiveTimes.LastOrDefault()?.End;

	/// <summary>The active times added up; an interval whose end equals its start is the whole day.</summary>
	public TimeSpanSeconds ActiveTime => (TimeSpanSeconds)ActiveTimes.Sum(a => a.End == a.Start ? TimeOnlySeconds.SecondsPerDay : (long)(a.End - a.Start));

	/// <summary>
	/// This is negative when less work time than expected was counted.
	/// </summary>
	public TimeSpanSeconds Overtime => WorkTime - ExpectedWorkTime;

	/// <summary>A work day of the user: not a weekend, a work-free day or a day of leave.</summary>
	public bool ShouldBeAtWork { get; init; }

	/// <summary>The time active at the computer that no tag covers (asked for with the metadata; else null).</summary>
	public TimeSpanSeconds? UntaggedTime { get; init; }

	/// <summary>Not before the user started being tracked (every day, until the reader knows the user's first activity).</summary>
	public bool IsAfterFirstActivityTime { get; init; } = true;
}

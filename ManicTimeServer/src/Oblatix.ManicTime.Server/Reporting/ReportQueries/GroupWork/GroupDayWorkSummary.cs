/*
 * Describes one day of work: worked, expected and away time plus the active intervals, from which
 * start, end and total active time are derived when the record is built. Create copies a single
 * DayWorkSummary. CreateMerged folds several summaries of one date into one by joining their
 * intervals, then derives work and away time from the joined set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Oblatix.ManicTime.Server.Controllers.WebSite.Personal.Dashboard;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Time;

namespace Oblatix.ManicTime.Server.Reporting.ReportQueries.GroupWork;

public record GroupDayWorkSummary(
	DateOnly Date,
	TimeSpanSeconds WorkTime,
	TimeSpanSeconds ExpectedWorkTime,
	TimeSpanSeconds AwayTime,
	DayTimeInterval[] ActiveTimes)
{
	public DateOnly Date { get; init; } = Date;
	public TimeSpanSeconds WorkTime { get; init; } = WorkTime;
	public TimeSpanSeconds ExpectedWorkTime { get; init; } = ExpectedWorkTime;
	public TimeSpanSeconds AwayTime { get; init; } = AwayTime;
	public DayTimeInterval[] ActiveTimes { get; init; } = ActiveTimes;
	/// <summary>
	/// These three are computed once from the constructor argument, so changing ActiveTimes through
	/// init or a with expression leaves them as they were; start and end are null when there are no
	/// intervals.
	/// </summary>
	public TimeOnlySeconds? ActiveStart { get; } = GetActiveStart(ActiveTimes);
	public TimeOnlySeconds? ActiveEnd { get; } = GetActiveEnd(ActiveTimes);
	public TimeSpanSeconds ActiveTime { get; } = GetActiveTime(ActiveTimes);
	public bool IsWeekend => Date.IsWeekend();
	/// <summary>
	/// Negative when less was worked than expected.
	/// </summary>
	public TimeSpanSeconds Overtime => WorkTime - ExpectedWorkTime;

	public static GroupDayWorkSummary Create(DayWorkSummary summary) => new(
		Date: summary.Date,
		WorkTime: summary.WorkTime,
		ExpectedWorkTime: summary.ExpectedWorkTime,
		AwayTime: summary.AwayTime,
		ActiveTimes: summary.ActiveTimes);

	public static GroupDayWorkSummary CreateMerged(
		IEnumerable<DayWorkSummary> summaries,
		DayStartShift dayStartShift,
		bool workTimeEqualsActiveTime)
	{
		DateOnly? theDate = null;
		TimeSpanSeconds? expectedWorkTime = null;
		var activeTimes = Array.Empty<DayTimeInterval>().AsEnumerable();

		foreach (var summary in summaries)
		{
			if (theDate is null)
				theDate = summary.Date;
			else if (theDate != summary.Date)
				throw new ArgumentException("All summaries must have same date when merging");

			// The first expected time is kept, but a zero is replaced by a later positive value;
			// only two differing positive values throw, so a later zero never conflicts.
			if (expectedWorkTime is null)
				expectedWorkTime = summary.ExpectedWorkTime;
			else if (expectedWorkTime == TimeSpanSeconds.Zero && summary.ExpectedWorkTime > TimeSpanSeconds.Zero)
				expectedWorkTime = summary.ExpectedWorkTime;
			else if (summary.ExpectedWorkTime > TimeSpanSeconds.Zero && expectedWorkTime != summary.ExpectedWorkTime)
				throw new ArgumentException("All summaries must have same expected work time when merging");

			activeTimes = activeTimes.Concat(summary.ActiveTimes);
		}

		if (theDate is null)
			throw new ArgumentException("No summaries to merge");

		var mergedActiveTimes = activeTimes.JoinUnorderedIntervals(dayStartShift).ToArray();
		var activeTime = GetActiveTime(mergedActiveTimes);

		TimeSpanSeconds workTime;
		// Example: joined 09:00–12:00 and 13:00–17:00 give 7h active; with the flag work time is
		// 7h, without it the span 09:00–17:00 gives 8h.
		if (workTimeEqualsActiveTime)
			workTime = activeTime;
		else if (mergedActiveTimes.Any())
		{
			var activeStart = GetActiveStart(mergedActiveTimes);
			var activeEnd = GetActiveEnd(mergedActiveTimes);
			// Equal start and end means a full day, matching how GetActiveTime counts an interval
			// whose end equals its start.
			workTime = activeEnd.Value == activeStart.Value
				? new TimeSpanSeconds(TimeOnlySeconds.SecondsPerDay)
				: activeEnd.Value - activeStart.Value;
		}
		else
			workTime = TimeSpanSeconds.Zero;

		// Without the flag, away is work minus active, 8h − 7h = 1h in the example; with it, away
		// is the sum of gaps from each interval's end to the next one's start, again 1h.
		var awayTime = !workTimeEqualsActiveTime
			? workTime - activeTime
			: TimeSpanSeconds.FromSeconds(mergedActiveTimes
				.SelectWithPrevious((a, c) => new DayTimeInterval(a.End, c.Start))
				.Sum(a => (long)(a.End - a.Start)));

		return new((DateOnly)theDate, workTime, (TimeSpanSeconds)expectedWorkTime, awayTime, mergedActiveTimes);
	}

	private static TimeOnlySeconds? GetActiveStart(DayTimeInterval[] activeTimes) => activeTimes.FirstOrDefault()?.Start;

	private static TimeOnlySeconds? GetActiveEnd(DayTimeInterval[] activeTimes) => activeTimes.LastOrDefault()?.End;

	/// <summary>
	/// An interval with equal start and end adds SecondsPerDay, not zero.
	/// </summary>
	private static TimeSpanSeconds GetActiveTime(DayTimeInterval[] activeTimes) => (TimeSpanSeconds)activeTimes.Sum(
		static c => c.End == c.Start ? TimeOnlySeconds.SecondsPerDay : (long)(c.End - c.Start));
}

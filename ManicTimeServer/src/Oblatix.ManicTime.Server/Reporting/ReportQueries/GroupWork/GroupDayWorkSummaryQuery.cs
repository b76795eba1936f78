/*
 * Holds the inputs of a group day-work query: a From–To date range, a predicate choosing which
 * timelines count, the unit to group results by and a set of weekdays.
 */
using System;
using System.Collections.Generic;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries;
using Oblatix.ManicTime.Shared.Timelines;

namespace Oblatix.ManicTime.Server.Reporting.ReportQueries.GroupWork;

public record GroupDayWorkSummaryQuery(
	DateOnly From,
	DateOnly To,
	Func<Timeline, bool> TimelineFilter,
	GroupByUnit GroupBy,
	IReadOnlySet<DayOfWeek> DaysOfWeek)
{
	public DateOnly From { get; init; } = From;
	public DateOnly To { get; init; } = To;
	public Func<Timeline, bool> TimelineFilter { get; init; } = TimelineFilter;
	public GroupByUnit GroupBy { get; init; } = GroupBy;
	public IReadOnlySet<DayOfWeek> DaysOfWeek { get; init; } = DaysOfWeek;
}

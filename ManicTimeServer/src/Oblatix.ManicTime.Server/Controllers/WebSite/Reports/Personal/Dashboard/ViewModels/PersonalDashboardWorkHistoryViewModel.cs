using Oblatix.ManicTime.Server.Controllers.WebSite.Personal.Dashboard;
using Oblatix.ManicTime.Shared.Intervals;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Personal.Dashboard.ViewModels;

/// <summary>
/// The work time and expected work time (seconds) of each of the twelve months up to the month's end, from the first active day on
/// (months before it left out) and up to today (no work expected on days to come).
/// </summary>
public record PersonalDashboardWorkHistoryViewModel(PersonalDashboardWorkHistoryViewModel.Month[] Months)
{
	public record Month(DateOnly MonthStart, double WorkTime, double ExpectedWorkTime);

	/// <summary>The twelve months that end on <paramref name="monthEnd"/>.</summary>
	public static Interval<DateOnly> GetDataDateInterval(DateOnly monthEnd) => Interval.Create(new DateOnly(monthEnd.Year, monthEnd.Month, 1).AddMonths(-11), monthEnd);

	public static PersonalDashboardWorkHistoryViewModel Create(DateOnly monthEnd, DateOnly? firstActiveDate, DayWorkSummary[] summaries, DateTime today)
	{
		// A month end in June gives the first of the previous July through that end: twelve
		// months, both included.
		var interval = GetDataDateInterval(monthEnd);
		var todayDate = DateOnly.FromDateTime(today);
		// A first active date inside the interval moves the start up to it. A null or earlier date
		// keeps the interval start.
		var from = firstActiveDate is { } first && first > interval.Start ? first : interval.Start;
		// Days after today are dropped. Months with no summaries are absent, not zero.
		return new PersonalDashboardWorkHistoryViewModel(summaries
			.Where(a => a.Date >= from && a.Date <= interval.End && a.Date <= todayDate)
			.GroupBy(a => new DateOnly(a.Date.Year, a.Date.Month, 1))
			.Select(a => new Month(a.Key, a.Sum(b => b.WorkTime.TotalSeconds), a.Sum(b => b.ExpectedWorkTime.TotalSeconds)))
			.OrderBy(a => a.MonthStart)
			.ToArray());
	}
}

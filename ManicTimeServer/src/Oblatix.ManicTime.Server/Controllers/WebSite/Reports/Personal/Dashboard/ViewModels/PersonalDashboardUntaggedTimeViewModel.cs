using Oblatix.ManicTime.Server.Controllers.WebSite.Personal.Dashboard;
using Oblatix.ManicTime.Shared.Intervals;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Personal.Dashboard.ViewModels;

/// <summary>The days of the month up to its end on which the user was active, with the active time and the part of it no tag covers (seconds).</summary>
public record PersonalDashboardUntaggedTimeViewModel(PersonalDashboardUntaggedTimeViewModel.Day[] Days)
{
	/// <summary>
	/// Both times are in seconds.
	/// </summary>
	public record Day(DateOnly Date, double ActiveTime, double UntaggedTime);

	/// <summary>The month that ends on <paramref name="monthEnd"/>.</summary>
	public static Interval<DateOnly> GetDataDateInterval(DateOnly monthEnd) => Interval.Create(new DateOnly(monthEnd.Year, monthEnd.Month, 1), monthEnd);

	public static PersonalDashboardUntaggedTimeViewModel Create(DateOnly monthEnd, DayWorkSummary[] summaries)
	{
		var month = GetDataDateInterval(monthEnd);
		// Days with no active times are left out. A null untagged time counts the whole active
		// time as untagged.
		return new PersonalDashboardUntaggedTimeViewModel(summaries
			.Where(a => a.Date >= month.Start && a.Date <= month.End && a.ActiveTimes.Length > 0)
			.Select(a => new Day(a.Date, a.ActiveTime.TotalSeconds, a.UntaggedTime?.TotalSeconds ?? a.ActiveTime.TotalSeconds))
			.ToArray());
	}
}

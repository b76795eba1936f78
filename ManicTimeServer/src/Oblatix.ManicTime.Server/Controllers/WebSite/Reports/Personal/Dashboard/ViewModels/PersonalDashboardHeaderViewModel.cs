using Oblatix.ManicTime.Server.Controllers.WebSite.Personal.Dashboard;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Intervals;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Personal.Dashboard.ViewModels;

/// <summary>The work time (seconds) of the week of the day, and the work time expected that week when expected work hours are on.</summary>
public record PersonalDashboardHeaderViewModel(DateOnly WeekStart, double WorkTime, double? ExpectedWorkTime)
{
	/// <summary>The week of the day (both ends included).</summary>
	public static Interval<DateOnly> GetDataDateInterval(DateOnly date, DayOfWeek firstDayOfWeek)
	{
		// The week start depends on the configured first day. With Monday first, a Thursday maps
		// back three days to Monday, and the interval runs Monday to Sunday.
		var weekStart = DateOnly.FromDateTime(date.ToDateTime(TimeOnly.MinValue).GetWeekFirstDate(firstDayOfWeek));
		return Interval.Create(weekStart, weekStart.AddDays(6));
	}

	public static PersonalDashboardHeaderViewModel Create(DateOnly date, DayOfWeek firstDayOfWeek, bool expectedWorkHoursEnabled, DayWorkSummary[] summaries)
	{
		var week = GetDataDateInterval(date, firstDayOfWeek);
		// Summaries outside the week are ignored, so callers may pass a wider range.
		var days = summaries.Where(a => a.Date >= week.Start && a.Date <= week.End).ToArray();
		// Expected time is null when expected hours are off, not zero, so the client can tell
		// "off" from "nothing expected".
		return new PersonalDashboardHeaderViewModel(
			week.Start,
			days.Sum(a => a.WorkTime.TotalSeconds),
			expectedWorkHoursEnabled ? days.Sum(a => a.ExpectedWorkTime.TotalSeconds) : null);
	}
}

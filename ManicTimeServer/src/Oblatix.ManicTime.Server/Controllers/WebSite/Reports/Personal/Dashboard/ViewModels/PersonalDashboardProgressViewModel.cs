using Oblatix.ManicTime.Server.Controllers.WebSite.Personal.Dashboard;
using Oblatix.ManicTime.Shared.Intervals;
using Oblatix.ManicTime.Shared.Time;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Personal.Dashboard.ViewModels;

/// <summary>
/// The day's work so far: the work time (seconds) against the expected hours, and the first and last active time (local clock times)
/// against the required presence.
/// </summary>
public record PersonalDashboardProgressViewModel(
	DateOnly Date,
	double WorkTime,
	double? ExpectedWorkTime,
	DateTime? ActiveStart,
	DateTime? ActiveEnd,
	TimeOnly? RequiredStartTime,
	TimeOnly? RequiredEndTime)
{
	/// <summary>The day alone.</summary>
	public static Interval<DateOnly> GetDataDateInterval(DateOnly date) => Interval.Create(date, date);

	/// <summary>
	/// The expected value is in seconds: 7.5 hours gives 27000. A null stays null.
	/// </summary>
	public static PersonalDashboardProgressViewModel Create(
		DateOnly date,
		DayStartShift dayStartShift,
		double? expectedHours,
		TimeOnly? requiredStartTime,
		TimeOnly? requiredEndTime,
		DayWorkSummary[] summaries)
	{
		// SingleOrDefault throws if two summaries share the date. A missing day gives zero work
		// time and null active start and end.
		var day = summaries.SingleOrDefault(a => a.Date == date);
		return new PersonalDashboardProgressViewModel(
			date,
			day?.WorkTime.TotalSeconds ?? 0,
			expectedHours * 3600,
			ToDateTime(date, day?.ActiveStart, dayStartShift, false),
			ToDateTime(date, day?.ActiveEnd, dayStartShift, true),
			requiredStartTime,
			requiredEndTime);
	}

	/// <summary>
	/// The clock time of a time of the shifted day: times before the shift are the next calendar day's; an end at the
	/// start of the shifted day is its end.
	/// </summary>
	private static DateTime? ToDateTime(DateOnly date, TimeOnlySeconds? time, DayStartShift dayStartShift, bool isEnd)
	{
		if (time is not { } value)
		{
			return null;
		}

		// Example with a 04:00 shift: 02:00 lies before the shifted start, so it becomes 02:00 of
		// the next calendar day. An end of exactly 04:00 also moves to the next day, so the day
		// closes there instead of ending as it begins.
		var dayStart = date.ToDateTime(TimeOnly.MinValue) + (TimeSpan)dayStartShift;
		var result = date.ToDateTime(TimeOnly.MinValue) + value.ToTimeSpan();
		return result < dayStart || (isEnd && result == dayStart) ? result.AddDays(1) : result;
	}
}

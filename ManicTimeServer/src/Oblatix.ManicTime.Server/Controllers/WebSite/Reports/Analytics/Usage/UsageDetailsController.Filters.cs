using Microsoft.AspNetCore.Mvc;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries.Usage;
using Oblatix.ManicTime.Shared.Time;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Usage;

public partial class UsageDetailsController : Controller
{
	/// <summary>Whether the activity starts on one of the query's days of the week (days starting <paramref name="dayStartShift"/> after midnight).</summary>
	private static bool IsWithinDayOfWeek(ActivityReportActivity activity, UsageSingleGetDetailsQuery query, DayStartShift dayStartShift)
	{
		// A null DaysOfWeek matches every day. Subtracting the shift moves early hours to the
		// previous day: with a 4h shift, 02:00 on Tuesday counts as Monday.
		return query.DaysOfWeek == null || query.DaysOfWeek.Contains(activity.StartTime.DateTime.Subtract(dayStartShift).DayOfWeek);
	}

	/// <summary>Whether the activity runs in one of the query's hours of the day.</summary>
	private static bool IsWithinHourOfDay(ActivityReportActivity activity, UsageSingleGetDetailsQuery query)
	{
		if (query.HoursOfDay == null)
		{
			return true;
		}

		var start = activity.StartTime.DateTime;
		var end = activity.EndTime.DateTime;
		// Walks every calendar day the activity touches. An hour matches when [day+hour,
		// day+hour+1) overlaps the activity, so a 10:50–11:10 activity matches both 10 and 11.
		for (var day = start.Date; day < end; day = day.AddDays(1))
		{
			if (query.HoursOfDay.Any(hour => day.AddHours(hour) < end && day.AddHours(hour + 1) > start))
			{
				return true;
			}
		}

		return false;
	}
}

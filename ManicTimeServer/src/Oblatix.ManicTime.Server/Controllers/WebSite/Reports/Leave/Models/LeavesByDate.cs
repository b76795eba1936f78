using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Shared;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Leave.Models;

/// <summary>One day of a leave: whose it is, its type, and whether the day is a weekend or a work-free day.</summary>
public class LeavesByDate
{
	public DateTime Date { get; init; }

	public LeaveType? Type { get; init; }

	public string DisplayName { get; init; } = "";

	public int LeaveId { get; init; }

	public bool IsWeekend { get; init; }

	public bool IsWorkFreeDay { get; init; }

	/// <summary>Every day of the leave that lies between <paramref name="fromDate"/> and <paramref name="toDate"/>, weekends and work-free days included.</summary>
	public static LeavesByDate[] CreateFromResult(LeaveWithUserAndDateTime leave, RangeService rangeService, Date fromDate, Date toDate)
	{
		// Clips the leave to the requested range. For example, a leave on days 1–10 asked for days
		// 5–31 gives days 5–10.
		var from = Oblatix.ManicTime.Shared.Date.Max(leave.From.ToDate(), fromDate);
		var to = Oblatix.ManicTime.Shared.Date.Min(leave.To.ToDate(), toDate);

		// Weekends and work-free days are kept and only flagged, so a caller that wants working
		// days alone must filter on the two flags.
		return rangeService.GetAllDays(from, to, false)
			.Select(a => new LeavesByDate
			{
				Date = a,
				Type = leave.LeaveType,
				DisplayName = leave.User.DisplayName,
				LeaveId = leave.Id,
				IsWeekend = rangeService.IsWeekend(a),
				IsWorkFreeDay = rangeService.IsWorkFreeDay(a)
			})
			.ToArray();
	}
}

using Oblatix.ManicTime.Server.Reporting.ReportQueries.GroupWork;
using Oblatix.ManicTime.Shared.Time;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Overtime;

/// <summary>
/// One row of the overtime report: a group's (person's, device's, team's, everyone's) work time, expected work time and
/// their difference in seconds, over the days someone of the group worked or was expected to.
/// </summary>
public class OvertimeViewModel
{
	public string? GroupId { get; set; }

	public string GroupName { get; set; } = "";

	public int Days { get; set; }

	public long WorkTime { get; set; }

	public long ExpectedWorkTime { get; set; }

	public long Overtime { get; set; }

	/// <summary>
	/// Builds one row per group. Days counts only dates where some summary has work or expected
	/// time. Totals are summed as long, and rows are sorted by name in the current culture,
	/// ignoring case.
	/// </summary>
	public static OvertimeViewModel[] CreateFromResult(Dictionary<DayWorkSummaryGroup, Dictionary<DateOnly, GroupDayWorkSummary[]>> result)
	{
		return result
			.Select(a =>
			{
				var summaries = a.Value.Values
					.Where(c => c.Any(d => d.WorkTime > TimeSpanSeconds.Zero || d.ExpectedWorkTime > TimeSpanSeconds.Zero))
					.ToArray();
				var workTime = summaries.Sum(c => (long)c.Sum(d => d.WorkTime));
				var expectedWorkTime = summaries.Sum(c => (long)c.Sum(d => d.ExpectedWorkTime));
				return new OvertimeViewModel
				{
					GroupId = a.Key.Id,
					GroupName = a.Key.Name,
					Days = summaries.Length,
					WorkTime = workTime,
					ExpectedWorkTime = expectedWorkTime,
					Overtime = workTime - expectedWorkTime
				};
			})
			.OrderBy(a => a.GroupName, StringComparer.CurrentCultureIgnoreCase)
			.ToArray();
	}
}

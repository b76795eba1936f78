using Oblatix.ManicTime.Server.Controllers.WebSite.Personal.Dashboard;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Dashboard;
using Oblatix.ManicTime.Shared.Time;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Usage;

/// <summary>
/// The chart of when the users are active: for each day someone was, the average time of day (seconds) they started and ended
/// being active, and those averages over the whole range.
/// </summary>
public class UsageChartData
{
	public int? AvgStartTime { get; set; }

	public int? AvgEndTime { get; set; }

	public UsageChartDataDay[] Days { get; set; } = Array.Empty<UsageChartDataDay>();

	/// <summary>
	/// Averages are taken as offsets from the shifted day start and then turned back into times of
	/// day. Each day is the mean over all its users' summaries.
	/// </summary>
	public static UsageChartData CreateFromResultForWorkSummary(Dictionary<ServerUser, DayWorkSummary[]> dayWorkSummaries, DayStartShift shiftDayStart, int? avgStartTime, int? avgEndTime)
	{
		return new UsageChartData
		{
			AvgStartTime = avgStartTime,
			AvgEndTime = avgEndTime,
			Days = dayWorkSummaries
				.SelectMany(a => a.Value)
				.Where(a => a.ActiveTime > TimeSpanSeconds.Zero)
				.GroupBy(a => a.Date)
				.OrderBy(a => a.Key)
				.Select(a => new UsageChartDataDay
				{
					Date = a.Key,
					StartTime = (int)new TimeSpanSeconds((long)a.Select(b => (long)b.ActiveStart!.Value.StartTimeToElapsedSinceDayStart(shiftDayStart)).Average()).ElapsedSinceDayStartToStartTime(shiftDayStart).ToTimeSpanSeconds(),
					EndTime = (int)new TimeSpanSeconds((long)a.Select(b => (long)b.ActiveEnd!.Value.EndTimeToElapsedSinceDayStart(shiftDayStart)).Average()).ElapsedSinceDayStartToEndTime(shiftDayStart).ToTimeSpanSeconds()
				})
				.ToArray()
		};
	}

	/// <summary>The chart from the active days of the groups: a day's times are the averages of its groups' average start and end times.</summary>
	public static UsageChartData CreateFromResult(ActiveDaysResult result, DayStartShift shiftDayStart)
	{
		// Item1 is the average start and Item2 the average end over the whole range.
		var startEnd = RangeService.GetStartAndEndTime(result);
		return new UsageChartData
		{
			AvgStartTime = startEnd.Item1,
			AvgEndTime = startEnd.Item2,
			Days = result.Groups
				.SelectMany(a => a.ActiveDays)
				.GroupBy(a => a.Day)
				.OrderBy(a => a.Key)
				.Select(a => new UsageChartDataDay
				{
					Date = a.Key.ToDateOnly(),
					StartTime = (int)new TimeSpanSeconds((long)a.Select(b => (long)new TimeOnlySeconds((long)b.ActiveAverageStartTime.TotalSeconds).StartTimeToElapsedSinceDayStart(shiftDayStart)).Average()).ElapsedSinceDayStartToStartTime(shiftDayStart).ToTimeSpanSeconds(),
					EndTime = (int)new TimeSpanSeconds((long)a.Select(b => (long)new TimeOnlySeconds((long)b.ActiveAverageEndTime.TotalSeconds).EndTimeToElapsedSinceDayStart(shiftDayStart)).Average()).ElapsedSinceDayStartToEndTime(shiftDayStart).ToTimeSpanSeconds()
				})
				.ToArray()
		};
	}
}

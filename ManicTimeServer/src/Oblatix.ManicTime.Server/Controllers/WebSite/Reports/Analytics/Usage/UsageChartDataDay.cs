namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Usage;

/// <summary>A day of <see cref="UsageChartData"/>: the average time of day (seconds) the users active on it started and ended.</summary>
public class UsageChartDataDay
{
	public DateOnly Date { get; set; }

	/// <summary>
	/// Time of day in seconds, averaged over the users active that day.
	/// </summary>
	public int StartTime { get; set; }

	public int EndTime { get; set; }
}

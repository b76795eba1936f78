namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Usage;

/// <summary>A group (an application, a category, ...) of a top groups report: its time and its part of the report's time (0 to 1).</summary>
public class GroupReportViewModel
{
	public string Key { get; set; } = "";

	public string DisplayName { get; set; } = "";

	public long TotalSeconds { get; set; }

	/// <summary>
	/// A fraction of the total, so 900 of 3600 seconds gives 0.25.
	/// </summary>
	public double HourPercentage { get; set; }
}

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Dashboard;

/// <summary>The user who did best by a measure of the team dashboard, and its value (seconds, or seconds of the day).</summary>
public class TopAchiever
{
	public string Name { get; set; }

	public long? Value { get; set; }
}

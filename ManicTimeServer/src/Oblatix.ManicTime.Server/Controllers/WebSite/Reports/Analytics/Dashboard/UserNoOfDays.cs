namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Dashboard;

/// <summary>A user and on how many days something (a late arrival, an early leave, ...) happened.</summary>
public class UserNoOfDays
{
	public string Name { get; set; }

	public int NoOfDays { get; set; }
}

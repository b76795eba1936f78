namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Dashboard;

/// <summary>The days users were active on, by group (<see cref="ActiveDaysResult"/>).</summary>
public class ActiveDaysReport
{
}

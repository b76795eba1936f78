using Oblatix.ManicTime.Shared.Reporting.ReportQueries.ActiveTime;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Dashboard;

/// <summary>The days one group (user, team, ...) was active on.</summary>
public class ActiveDaysGroupViewModel
{
	public string GroupName { get; init; } = "";

	/// <summary>The first day the group has any activity on.</summary>
	public DateTime FirstActivityDate { get; init; }

	public GetActiveTimeDay[] ActiveDays { get; init; } = Array.Empty<GetActiveTimeDay>();
}

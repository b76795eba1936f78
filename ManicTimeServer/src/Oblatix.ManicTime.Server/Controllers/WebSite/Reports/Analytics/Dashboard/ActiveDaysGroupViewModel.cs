using Oblatix.ManicTime.Shared.Reporting.ReportQueries.ActiveTime;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Dashboard;

/// <summary>The days one group (user, team, ...) was active on.</summary>
public class ActiveDaysGroupViewModel
{
	/// <summary>The user id, "userId;environmentId" for a user's device, the team id, or null for everyone.</summary>
	public string GroupId { get; init; } = "";

	/// <summary>
	/// "All" for the single global group.
	/// </summary>
	public string GroupName { get; init; } = "";

	/// <summary>The first day the group has any activity on.</summary>
	public DateTime FirstActivityDate { get; init; }

	/// <summary>
	/// Only days with positive active time, at most one per date, in date order.
	/// </summary>
	public GetActiveTimeDay[] ActiveDays { get; init; } = Array.Empty<GetActiveTimeDay>();

	/// <summary>The active days that are work days.</summary>
	public GetActiveTimeDay[] WorkedWorkDays { get; init; } = Array.Empty<GetActiveTimeDay>();

	/// <summary>The work days, from the first activity up to today, the group was not active on.</summary>
	public DateTime[] AbsentDays { get; init; } = Array.Empty<DateTime>();

	/// <summary>The number of active days that are not work days (weekends, work-free days).</summary>
	public int NoOfWorkingWorkFreeDays { get; init; }
}

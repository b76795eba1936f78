namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Personal.Dashboard.ViewModels;

/// <summary>The logged-in user's dashboard for one day.</summary>
public record PersonalDashboardViewModel(
	PersonalDashboardHeaderViewModel Header,
	PersonalDashboardProgressViewModel Progress,
	PersonalDashboardUntaggedTimeViewModel UntaggedTime,
	PersonalDashboardWorkHistoryViewModel WorkHistory);

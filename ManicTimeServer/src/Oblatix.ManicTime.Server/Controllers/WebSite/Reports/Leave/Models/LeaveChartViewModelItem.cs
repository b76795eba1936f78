using Oblatix.ManicTime.Server.WorkFreeDays.Models;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Leave.Models;

/// <summary>One day of the leave chart: the leaves on it by type, or a weekend or work-free day.</summary>
public record LeaveChartViewModelItem(DateTime Date, WorkFreeDayViewModel? WorkFreeDay, bool IsWeekend, LeaveTypeWithUsernames[]? LeaveTypesWithUsers);

using Oblatix.ManicTime.Server.LeaveOfAbsence;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Leave.Models;

/// <summary>The work days taken as leave of one type.</summary>
public record LeaveByTypeTotalWorkDays(LeaveType Type, int TotalWorkDays);

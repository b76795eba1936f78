using Oblatix.ManicTime.Server.LeaveOfAbsence;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Calendar.Models;

/// <summary>A leave in the calendar, its first and last day as midnight.</summary>
public record CalendarLeaveViewModel(int Id, int UserId, LeaveType Type, DateTime From, DateTime To);

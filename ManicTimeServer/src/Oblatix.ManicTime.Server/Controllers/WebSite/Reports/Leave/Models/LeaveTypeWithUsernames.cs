using Oblatix.ManicTime.Server.LeaveOfAbsence;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Leave.Models;

/// <summary>The people (display names) on leave of one type on a day, and the leave when the day shows one person's.</summary>
public record LeaveTypeWithUsernames(LeaveType? Type, string[] Usernames, int? LeaveId);

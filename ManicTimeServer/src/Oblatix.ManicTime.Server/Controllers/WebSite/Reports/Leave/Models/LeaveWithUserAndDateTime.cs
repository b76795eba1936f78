using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Leave.Models;

/// <summary>A leave with its user and leave type, its first and last day as midnight; <see cref="NoOfWorkingDays"/> is filled where the work days are counted.</summary>
public record LeaveWithUserAndDateTime(int Id, ServerUser User, LeaveType LeaveType, DateTime From, DateTime To)
{
	/// <summary>
	/// Stays zero unless set with an init; the constructor does not count working days.
	/// </summary>
	public int NoOfWorkingDays { get; init; }
}

using Oblatix.ManicTime.Server.LeaveOfAbsence;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Shared.Leave;

/// <summary>The leave types to choose from.</summary>
public record LeaveTypesViewModel(LeaveType[] LeaveTypes);

namespace Oblatix.ManicTime.Server.LeaveOfAbsence;

/// <summary>A kind of leave (vacation, sick leave, ...) with the colour it is shown in.</summary>
public record LeaveType(int Id, string Name, string Color);

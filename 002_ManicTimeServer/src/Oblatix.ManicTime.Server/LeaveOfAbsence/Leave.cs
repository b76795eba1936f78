using Oblatix.ManicTime.Shared;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence;

/// <summary>A leave of absence of one user, of a leave type, over whole days.</summary>
public record Leave(int Id, int UserId, int LeaveTypeId, DateOnly From, DateOnly To, RandomSequence? Timestamp, DateTime UpdatedUtcTime);

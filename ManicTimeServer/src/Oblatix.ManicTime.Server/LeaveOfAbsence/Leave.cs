using Oblatix.ManicTime.Shared;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence;

/// <summary>A leave of absence of one user, of a leave type, over whole days.</summary>
public record Leave(int Id, int UserId, int LeaveTypeId, DateOnly From, DateOnly To, RandomSequence? Timestamp, DateTime UpdatedUtcTime)
{
	/// <summary>A leave not saved yet: the database gives it its id and timestamp.</summary>
	public static Leave CreateNew(int userId, int leaveTypeId, DateOnly from, DateOnly to) =>
		new(0, userId, leaveTypeId, from, to, null, DateTime.UtcNow);
}

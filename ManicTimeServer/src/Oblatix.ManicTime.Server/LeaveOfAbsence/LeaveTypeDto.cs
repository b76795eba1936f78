namespace Oblatix.ManicTime.Server.LeaveOfAbsence;

/// <summary>A leave type as stored; <see cref="UserId"/> is the tenant it belongs to.</summary>
public class LeaveTypeDto
{
	public int Id { get; set; }

	/// <summary>
	/// Not serialized: it is written as the document owner and read back from it.
	/// </summary>
	public int UserId { get; set; }

	public string Name { get; set; } = "";

	public string Color { get; set; } = "";

	public string? Timestamp { get; set; }

	public DateTime UpdatedUtcTime { get; set; }

	public LeaveType CreateLeaveType() => new(Id, Name, Color);
}

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Attendance;

/// <summary>The groups (or, in the details, the people of a day) the attendance report keeps: those with active, absent or leave days.</summary>
public enum AttendanceFilterBy
{
	/// <summary>
	/// Compared against the int the client sends (0, 1, 2), so the order of the members matters.
	/// </summary>
	ACTIVEDAYS,
	ABSENTDAYS,
	LEAVEDAYS
}

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Attendance;

/// <summary>How a person spent a day of the attendance report.</summary>
public enum AttendanceStatus
{
	/// <summary>
	/// NotWorkday also covers days before a person's first activity or after today.
	/// </summary>
	Active,
	Absent,
	NotWorkday
}

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Attendance;

/// <summary>A person on a day of the attendance report.</summary>
public class AttendanceUserViewModel
{
	public string DisplayName { get; set; }
	public AttendanceStatus AttendanceStatus { get; set; }

	/// <summary>
	/// These flags are always opposite for active people, and both are false for absent or
	/// not-workday entries.
	/// </summary>
	public bool IsOverLimit { get; set; }
	public bool IsUnderLimit { get; set; }
}

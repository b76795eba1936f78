namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Today;

/// <summary>Where a person stands on the day of the Today report.</summary>
public enum UserDayState
{
	/// <summary>No active time on the day.</summary>
	Absent,
	/// <summary>Active in the last ten minutes (or active on a past day).</summary>
	Active,
	/// <summary>Active today, but not in the last ten minutes.</summary>
	Away,
	/// <summary>On leave that day.</summary>
	Leave
}

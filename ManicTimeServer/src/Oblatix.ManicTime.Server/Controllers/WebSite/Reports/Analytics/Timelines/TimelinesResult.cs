namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Timelines;

/// <summary>The users and their devices' timelines the timelines report shows, and the hours days start after midnight.</summary>
public class TimelinesResult
{
	public UserDetailsViewModel[]? Users { get; set; }

	/// <summary>
	/// Signed byte, so the shift is limited to the range -128 to 127.
	/// </summary>
	public sbyte ShiftDayStart { get; set; }
}

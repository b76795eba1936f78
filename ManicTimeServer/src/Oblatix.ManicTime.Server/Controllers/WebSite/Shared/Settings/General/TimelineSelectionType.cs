namespace Oblatix.ManicTime.Server.Controllers.WebSite.Shared.Settings.General;

/// <summary>Which timeline the day view selects from at first.</summary>
public enum TimelineSelectionType
{
	/// <summary>
	/// The default DayViewSettings in GeneralSettings uses this member.
	/// </summary>
	Untagged
}

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Personal.DayView;

/// <summary>A device in the order the day view shows them, and whether it is shown.</summary>
public class SaveDeviceOrderViewModel
{
	/// <summary>
	/// Starts empty rather than null when the request omits it.
	/// </summary>
	public string EnvironmentId { get; set; } = "";

	public bool IsVisible { get; set; }
}

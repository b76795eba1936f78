namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Personal.DayView;

/// <summary>The order and visibility of the devices of the day view, of the signed-in user's (no <see cref="UserId"/>) or another user's.</summary>
public class SaveEnvironmentDisplaySettingsModel
{
	public int? UserId { get; set; }

	/// <summary>
	/// Starts as an empty array, so an omitted list reads as no devices rather than null.
	/// </summary>
	public SaveDeviceOrderViewModel[] SaveDeviceOrderViewModel { get; set; } = Array.Empty<SaveDeviceOrderViewModel>();
}

using Oblatix.ManicTime.Server.Controllers.WebSite.Shared.EnvironmentDisplay;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Personal.DayView;

/// <summary>The order and visibility of another user's devices, as the current user arranged them.</summary>
public class EnvironmentDisplaySettingsForOtherUsers
{
	public EnvironmentDisplaySettingsForOtherUsers(EnvironmentDisplayItem[] saveDeviceOrderViewModel, int userId)
	{
		SaveDeviceOrderViewModel = saveDeviceOrderViewModel;
		UserId = userId;
	}

	public EnvironmentDisplayItem[] SaveDeviceOrderViewModel { get; }

	/// <summary>
	/// The user whose devices are arranged. The arranging user is not held here.
	/// </summary>
	public int UserId { get; }
}

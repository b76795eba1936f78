namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Timelines;

/// <summary>A user with the devices (environments) whose timelines the web UI shows.</summary>
public class UserDetailsViewModel
{
	public string? DisplayName { get; set; }

	/// <summary>
	/// Starts as an empty array, so a user without devices is sent as an empty list rather than
	/// null.
	/// </summary>
	public EnvironmentDetailsViewModel[] Environments { get; set; } = Array.Empty<EnvironmentDetailsViewModel>();
}

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Shared.Notifications;

/// <summary>The notifications the user has seen.</summary>
public class MarkAsReadNotificationsResource
{
	/// <summary>
	/// Defaults to empty, so a request without ids marks nothing.
	/// </summary>
	public int[] NotificationIds { get; set; } = Array.Empty<int>();
}

/*
 * Privacy and notification options. FromXmlDeploymentFile sets ComingFromAwayNotification and
 * ShowTrayIcon, the latter only to false or null, so a shown tray icon stays unset.
 */
namespace Oblatix.ManicTime.Server.ClientSettings.Dto;

/// <summary>The "privacyAndNotifications" section of client settings.</summary>
public class ClientSettingsPrivacyAndNotificationsDto
{
	public bool? ComingFromAwayNotification { get; set; }

	public bool? ShowTrayIcon { get; set; }

	public bool? ShowAwayViewIfStopwatchIsRunning { get; set; }

	public bool? TrackOnClose { get; set; }

	public bool? LockOnClose { get; set; }
}

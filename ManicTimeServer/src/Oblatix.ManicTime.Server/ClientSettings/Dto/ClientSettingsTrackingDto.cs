/*
 * Tracking options. Screenshots, Schedule and TrackingLists share this namespace, so
 * EnsureApplicable empties them first and drops each that sets nothing; Tracking itself goes only
 * when they and every flag are null. FromXmlDeploymentFile fills the away, off-the-record,
 * private-browsing, list and schedule settings.
 */
namespace Oblatix.ManicTime.Server.ClientSettings.Dto;

/// <summary>The "tracking" section of client settings.</summary>
public class ClientSettingsTrackingDto
{
	public bool? AllowOffTheRecord { get; set; }

	public bool? TrackWindowTitles { get; set; }

	public bool? TrackPrivateBrowsing { get; set; }

	public bool? TreatSoundAsActive { get; set; }

	public bool? TrackAwayWithIdleTime { get; set; }

	public int? AwayWhenInactiveFor { get; set; }

	public int? MinActivityDuration { get; set; }

	public bool? TrackFavicons { get; set; }

	public bool? ShowAwayViewAlwaysAfterUnlock { get; set; }

	public bool? ShowOvernightInactivity { get; set; }

	public ClientSettingsTrackingScreenshotsDto? Screenshots { get; set; }

	public ClientSettingsTrackingScheduleDto? Schedule { get; set; }

	public ClientSettingsTrackingTrackingListDto? TrackingLists { get; set; }
}

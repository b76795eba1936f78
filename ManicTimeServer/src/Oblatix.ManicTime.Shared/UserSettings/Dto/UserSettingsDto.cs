using Oblatix.ManicTime.Shared.UserSettings.Dto.Common;

namespace Oblatix.ManicTime.Shared.UserSettings.Dto;

/// <summary>The user settings part of the legacy settings file (ManicTimeSettings.xml); an unset value keeps the client's own.</summary>
public class UserSettingsDto
{
	public bool? AllowEdit { get; set; }

	public bool? AllowOffTheRecord { get; set; }

	public int? AwayWhenInactiveFor { get; set; }

	public bool? ComingFromAwayNotification { get; set; }

	public bool? EnableScreenshots { get; set; }

	public bool? TrackPrivateBrowsing { get; set; }

	/// <summary>
	/// Nested settings; null leaves the client's lists and schedule as they are.
	/// </summary>
	public TrackingListsDto? TrackingLists { get; set; }

	public LegacyTrackingScheduleDto? TrackingSchedule { get; set; }
}

namespace Oblatix.ManicTime.Shared.UserSettings.Dto.Common;

/// <summary>When the client tracks: the days of the week it tracks on, each with the times of day.</summary>
public class TrackingScheduleDto
{
	/// <summary>
	/// With null Days, ToLegacyTrackingSchedule gives no legacy schedule at all.
	/// </summary>
	public Day[]? Days { get; set; }
}

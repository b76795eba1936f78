using Oblatix.ManicTime.Shared.UserSettings.Dto.Common;

namespace Oblatix.ManicTime.Shared.UserSettings.Dto;

/// <summary>A tracking schedule as the legacy settings file (ManicTimeSettings.xml) holds it: one entry a day and time range.</summary>
public class LegacyTrackingScheduleDto
{
	public LegacyTrackingScheduleEntryDto[] Entries { get; set; } = Array.Empty<LegacyTrackingScheduleEntryDto>();

	/// <summary>The legacy form of <paramref name="schedule"/>; null for none.</summary>
	public static LegacyTrackingScheduleDto? ToLegacyTrackingSchedule(TrackingScheduleDto? schedule)
	{
		// A schedule with null Days counts as none. An empty Days array instead gives an empty
		// entry list.
		if (schedule?.Days == null)
		{
			return null;
		}

		// Days are flattened into entries: a day with two ranges gives two entries with the same
		// DayOfWeek, and a day with no ranges gives none.
		return new LegacyTrackingScheduleDto
		{
			Entries = schedule.Days
				.SelectMany(day => day.TrackingEnabled.Select(range => new LegacyTrackingScheduleEntryDto
				{
					DayOfWeek = day.DayOfWeek,
					From = range.StartTimeOfDay,
					To = range.EndTimeOfDay,
				}))
				.ToArray(),
		};
	}
}

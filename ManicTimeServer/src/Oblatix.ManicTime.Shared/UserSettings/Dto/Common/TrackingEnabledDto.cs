namespace Oblatix.ManicTime.Shared.UserSettings.Dto.Common;

/// <summary>Times of day ("HH:mm") between which tracking is on.</summary>
public record TrackingEnabledDto(string StartTimeOfDay, string EndTimeOfDay);

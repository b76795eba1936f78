namespace Oblatix.ManicTime.Shared.Screenshots.Settings;

/// <summary>The "screenshots" settings: whether screenshots are kept, where (null: the data folder) and for how many days.</summary>
public record ScreenshotsSettings(bool Enabled, string? Dir, bool? MultiUser, int? KeepDays);

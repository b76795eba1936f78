namespace Oblatix.ManicTime.Shared.Time;

/// <summary>
/// A stretch of time within one (shifted) day, as times of day: it may run over midnight (an end earlier than the start),
/// and an end equal to the start means the whole day.
/// </summary>
public record DayTimeInterval(TimeOnlySeconds Start, TimeOnlySeconds End);

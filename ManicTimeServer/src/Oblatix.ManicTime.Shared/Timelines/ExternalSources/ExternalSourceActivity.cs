namespace Oblatix.ManicTime.Shared.Timelines.ExternalSources;

/// <summary>An activity of a timeline whose activities come from an outside source instead of a change log.</summary>
public record ExternalSourceActivity(string ActivityId, DateTimeOffset StartTime, DateTimeOffset EndTime, string Name, string GroupId, string? Description);

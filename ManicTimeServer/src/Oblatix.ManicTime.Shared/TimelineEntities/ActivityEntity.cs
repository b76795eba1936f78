namespace Oblatix.ManicTime.Shared.TimelineEntities;

/// <summary>An activity entity of a timeline's change log as it is now: its id, times and all its values.</summary>
public record ActivityEntity(int ActivityId, string EntityId, DateTime StartTime, DateTime EndTime, IReadOnlyDictionary<string, string?> Values);

namespace Oblatix.ManicTime.Shared.Timelines.Schema;

/// <summary>What the change log of a timeline holds: its <see cref="Type"/>.</summary>
public record TimelineSchema(TimelineType Type);

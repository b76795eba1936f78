namespace Oblatix.ManicTime.Shared.Timelines.Schema;

/// <summary>The kind of a timeline, named as clients name it ("ManicTime/Tags", "ManicTime/Applications", ...).</summary>
public record TimelineType(string Name);

namespace Oblatix.ManicTime.Shared.Timelines;

/// <summary>
/// Where the activities of an external timeline come from, instead of a change log: the source's name
/// ("ManicTime/Office365Calendar") and what it needs to read them (null when nothing).
/// </summary>
public record TimelineSource(string Name, string? Parameters);

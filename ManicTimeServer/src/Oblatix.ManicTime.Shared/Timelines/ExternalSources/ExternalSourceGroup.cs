namespace Oblatix.ManicTime.Shared.Timelines.ExternalSources;

/// <summary>A group of activities read from an outside source; the colour as hex digits, without '#'.</summary>
public record ExternalSourceGroup(string GroupId, string Name, string? Color);

namespace Oblatix.ManicTime.Shared.Timelines.ExternalSources;

/// <summary>The outside source a timeline's activities are read from, by the name its reader has.</summary>
public record TimelineSource(string Name);

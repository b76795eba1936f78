namespace Oblatix.ManicTime.Shared.Timelines.ExternalSources;

/// <summary>Activities read from an outside source, and their groups, by their ids.</summary>
public record ExternalSourceActivityReaderResult(IReadOnlyDictionary<string, ExternalSourceActivity> Activities, IReadOnlyDictionary<string, ExternalSourceGroup> Groups);

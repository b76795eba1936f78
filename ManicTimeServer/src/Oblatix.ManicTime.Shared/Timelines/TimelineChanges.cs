using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;

namespace Oblatix.ManicTime.Shared.Timelines;

/// <summary>Changes of a timeline's change log, in their order, with the timeline as it is.</summary>
public record TimelineChanges(Timeline Timeline, Change[] Changes);

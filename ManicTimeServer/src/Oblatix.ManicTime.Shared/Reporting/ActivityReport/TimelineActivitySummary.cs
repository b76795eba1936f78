using Oblatix.ManicTime.Shared.Time;

namespace Oblatix.ManicTime.Shared.Reporting.ActivityReport;

/// <summary>When the first activity of a timeline (by its publish key) starts and its last one ends.</summary>
public record TimelineActivitySummary(string TimelinePublishKey, DateTimeSeconds FirstActivityStartTime, DateTimeSeconds LastActivityEndTime);

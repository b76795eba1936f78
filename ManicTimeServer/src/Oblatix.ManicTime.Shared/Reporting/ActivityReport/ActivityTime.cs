using Oblatix.ManicTime.Shared.Time;

namespace Oblatix.ManicTime.Shared.Reporting.ActivityReport;

/// <summary>When an activity of a timeline ran.</summary>
public record ActivityTime(DateTimeSeconds StartTime, DateTimeSeconds EndTime);

using Oblatix.ManicTime.Shared.Time;

namespace Oblatix.ManicTime.Shared.Reporting.ReportQueries.FirstLastActiveTime;

/// <summary>The local clock time anyone on the server was first active; null when no timeline holds active time.</summary>
public record FirstLastActiveTime(DateTimeSeconds? FirstActiveTime);

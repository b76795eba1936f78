using Oblatix.ManicTime.Shared.Intervals;

namespace Oblatix.ManicTime.Shared.Reporting.ReportQueries.UntaggedTime;

/// <summary>The untagged times of a (shifted) day, in seconds from the midnight that starts <see cref="Date"/>.</summary>
public record UntaggedDay(Date Date, Interval<int>[] Intervals);

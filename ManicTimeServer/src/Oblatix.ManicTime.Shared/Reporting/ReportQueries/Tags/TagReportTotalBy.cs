namespace Oblatix.ManicTime.Shared.Reporting.ReportQueries.Tags;

/// <summary>
/// What a tag report totals: <see cref="Day"/> and <see cref="Week"/> add a column of time a day or a week after the
/// total; the other values ask for the total time only.
/// </summary>
public enum TagReportTotalBy
{
	/// <summary>
	/// Only Day and Week are checked by TagReports; any other value gets the total column only.
	/// </summary>
	Durations,
	Counts,
	PeaksVsIdlesPercentage,
	Transitions,
	AverageDurations,
	Day,
	Week
}

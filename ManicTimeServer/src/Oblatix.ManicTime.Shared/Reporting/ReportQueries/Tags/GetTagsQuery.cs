using Oblatix.ManicTime.Shared.Reporting.CommonQueries;

namespace Oblatix.ManicTime.Shared.Reporting.ReportQueries.Tags;

/// <summary>
/// The tagged time of the query's tag timelines from <see cref="From"/> through <see cref="To"/>, on the days of the week and
/// within the hours of the day given (all when null), of the tag combinations that start with <see cref="TagCombination"/>
/// (all when null), kept or left out by a tag label (<see cref="LabelFilter"/>, none when null).
/// </summary>
public class GetTagsQuery
{
	/// <summary>
	/// From and To are both included. Hours are 0 to 23, counted from the shifted day start. A
	/// combination matches when its first single tags equal those of TagCombination, ignoring case.
	/// </summary>
	public GetTagsQuery(Date from, Date to, DayOfWeek[]? daysOfWeek, int[]? hoursOfDay, string? tagCombination, TagReportTotalBy totalBy,
		TagLabelFilter? labelFilter, CommonReportQuery query)
	{
		From = from;
		To = to;
		DaysOfWeek = daysOfWeek;
		HoursOfDay = hoursOfDay;
		TagCombination = tagCombination;
		TotalBy = totalBy;
		LabelFilter = labelFilter;
		Query = query;
	}

	public Date From { get; }

	public Date To { get; }

	public DayOfWeek[]? DaysOfWeek { get; }

	public int[]? HoursOfDay { get; }

	public string? TagCombination { get; }

	public TagReportTotalBy TotalBy { get; }

	public TagLabelFilter? LabelFilter { get; }

	public CommonReportQuery Query { get; }
}

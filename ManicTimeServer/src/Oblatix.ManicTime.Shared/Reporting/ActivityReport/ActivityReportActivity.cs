namespace Oblatix.ManicTime.Shared.Reporting.ActivityReport;

/// <summary>
/// An activity of a timeline as the reports read it, with its group (applications, documents, ...) or its tag combination
/// (tags). The times are local clock times (offset zero). <see cref="ActivityId"/> is its row in the timeline's report,
/// <see cref="EntityId"/> its id in the timeline's change log.
/// </summary>
public record ActivityReportActivity
{
	public int ActivityId { get; init; }

	/// <summary>
	/// Defaults to empty, not null, like the keys and Name, so these need no null check.
	/// </summary>
	public string EntityId { get; init; } = "";

	public string TimelineKey { get; init; } = "";

	public string TimelinePublishKey { get; init; } = "";

	public DateTimeOffset StartTime { get; init; }

	public DateTimeOffset EndTime { get; init; }

	/// <summary>Its name: the "Name" value, else the name of its tag combination or group.</summary>
	public string Name { get; init; } = "";

	/// <summary>
	/// An activity of a group has GroupId, one of a tag combination GroupListId; the other stays
	/// null.
	/// </summary>
	public int? GroupId { get; init; }

	public ReportGroup? Group { get; init; }

	public int? GroupListId { get; init; }

	public ReportGroupList? GroupList { get; init; }

	/// <summary>False for time away from the computer (computer usage); null when the timeline does not say.</summary>
	public bool? IsActive { get; init; }

	public string? Notes { get; init; }
}

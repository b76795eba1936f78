namespace Oblatix.ManicTime.Shared.Reporting;

/// <summary>
/// A tag combination of a tags timeline: its groups (tags) in order. <see cref="GroupListId"/> is its row in the timeline's
/// report, <see cref="EntityId"/> its id in the timeline's change log; <see cref="Key"/> and <see cref="Name"/> are its tags
/// separated by ", ".
/// </summary>
public record ReportGroupList
{
	public int GroupListId { get; init; }

	public string EntityId { get; init; } = "";

	/// <summary>
	/// Key and Name default to empty, not null.
	/// </summary>
	public string Key { get; init; } = "";

	public string Name { get; init; } = "";

	/// <summary>The colour as hex digits, without '#'; null to take it from the groups.</summary>
	public string? Color { get; init; }

	/// <summary>
	/// GroupIds and Groups default to empty arrays, not null, so they can be enumerated without
	/// checks.
	/// </summary>
	public int[] GroupIds { get; init; } = Array.Empty<int>();

	public ReportGroup[] Groups { get; init; } = Array.Empty<ReportGroup>();

	/// <summary>A <see cref="Reporting.ReportGroupType"/>.</summary>
	public byte ReportGroupType { get; init; }
}

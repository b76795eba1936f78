namespace Oblatix.ManicTime.Shared.Reporting;

/// <summary>
/// A group of a timeline (an application, a document, a single tag) as the reports read it: <see cref="GroupId"/> is its row
/// in the timeline's report, <see cref="EntityId"/> its id in the timeline's change log.
/// </summary>
public record ReportGroup
{
	public int GroupId { get; init; }

	public string EntityId { get; init; } = "";

	/// <summary>What identifies the group among the timeline's groups: its "Key" value, else its name.</summary>
	public string Key { get; init; } = "";

	/// <summary>The hash categories know the group by (<see cref="ReportHelper.CreateKeyHash"/>).</summary>
	public string KeyHash => ReportHelper.CreateKeyHash(Key);

	/// <summary>
	/// KeyHash is computed from Key on every read and ignores its case; Name takes no part in it.
	/// </summary>
	public string Name { get; init; } = "";

	/// <summary>The colour as hex digits, without '#'; null for none.</summary>
	public string? Color { get; init; }

	/// <summary>Its 16 and 32 pixel icons (PNG), as the client published them; null for none.</summary>
	public byte[]? Icon16 { get; init; }

	/// <summary>
	/// Either icon may be null on its own.
	/// </summary>
	public byte[]? Icon32 { get; init; }

	/// <summary>Whether the colour of a tag combination is not taken from this tag.</summary>
	public bool SkipColor { get; init; }

	/// <summary>A <see cref="Reporting.ReportGroupType"/>.</summary>
	public byte ReportGroupType { get; init; }
}

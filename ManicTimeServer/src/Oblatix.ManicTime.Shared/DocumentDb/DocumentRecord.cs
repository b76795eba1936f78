using LinqToDB.Mapping;

namespace Oblatix.ManicTime.Shared.DocumentDb;

/// <summary>One stored document: its JSON content and the metadata its configuration computes.</summary>
[Table("Documents")]
public class DocumentRecord
{
	/// <summary>
	/// Type and id together form the primary key, so the same id can exist under different types.
	/// </summary>
	[PrimaryKey(0), Column(CanBeNull = false)]
	public string DocumentType { get; set; } = null!;

	[PrimaryKey(1), Column(CanBeNull = false)]
	public string Id { get; set; } = null!;

	/// <summary>A computed key, unique within the document type (index made by <see cref="DocumentDatabase"/>).</summary>
	[Column]
	public string? Key { get; set; }

	[Column]
	public string? Owner { get; set; }

	/// <summary>
	/// Text of the concurrency timestamp, compared on update.
	/// </summary>
	[Column]
	public string? Timestamp { get; set; }

	/// <summary>Kept to the millisecond.</summary>
	[Column]
	public DateTime UpdatedUtcTime { get; set; }

	/// <summary>
	/// The serialized document, written after its metadata was set.
	/// </summary>
	[Column(CanBeNull = false)]
	public string Content { get; set; } = null!;
}

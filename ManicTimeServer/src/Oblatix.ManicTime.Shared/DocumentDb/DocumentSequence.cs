using LinqToDB.Mapping;

namespace Oblatix.ManicTime.Shared.DocumentDb;

/// <summary>The last id given to a new document of a type whose ids come from a sequence.</summary>
[Table("DocumentSequences")]
public class DocumentSequence
{
	[PrimaryKey, Column(CanBeNull = false)]
	public string DocumentType { get; set; } = null!;

	/// <summary>
	/// Incremented before each use, so the first id is 1.
	/// </summary>
	[Column]
	public long LastId { get; set; }
}

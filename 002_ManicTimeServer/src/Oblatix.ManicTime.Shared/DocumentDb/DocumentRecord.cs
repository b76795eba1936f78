using LinqToDB.Mapping;

namespace Oblatix.ManicTime.Shared.DocumentDb;

/// <summary>A JSON document of the Documents table.</summary>
[Table("Documents")]
public class DocumentRecord
{
	[PrimaryKey(0), Column, NotNull]
	public string DocumentType { get; set; } = "";

	[PrimaryKey(1), Column]
	public int Id { get; set; }

	[Column]
	public string? Owner { get; set; }

	[Column]
	public string? Key { get; set; }

	[Column, NotNull]
	public string Timestamp { get; set; } = "";

	[Column]
	public DateTime UpdatedUtcTime { get; set; }

	[Column, NotNull]
	public string Content { get; set; } = "";
}

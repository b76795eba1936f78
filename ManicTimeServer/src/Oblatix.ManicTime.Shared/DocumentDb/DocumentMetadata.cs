namespace Oblatix.ManicTime.Shared.DocumentDb;

/// <summary>What the database keeps beside a document's content; handed to the configuration's SetUpdateDocumentMetadata after a load or save.</summary>
public class DocumentMetadata
{
	public string Id { get; init; } = null!;

	public string? Owner { get; init; }

	public string? Timestamp { get; init; }

	/// <summary>
	/// Its Kind is UTC when made from a record; the value is kept to the millisecond.
	/// </summary>
	public DateTime UpdatedUtcTime { get; init; }
}

namespace Oblatix.ManicTime.Shared.DocumentDb;

/// <summary>What the store keeps beside a document's JSON, handed back to the document when it is read.</summary>
public class DocumentMetadata
{
	public string Id { get; init; } = "";

	public string? Owner { get; init; }

	public string? Key { get; init; }

	public string Timestamp { get; init; } = "";

	public DateTime UpdatedUtcTime { get; init; }
}

namespace Oblatix.ManicTime.Shared.Tags.Validation;

/// <summary>A tag combination used with notes, and how recently (a greater <see cref="UpdatedTimestamp"/> is more recent).</summary>
public record TagCombinationWithTimestamp(string[] Tags, string? Notes, int UpdatedTimestamp);

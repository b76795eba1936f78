namespace Oblatix.ManicTime.Shared.Tags.Validation;

/// <summary>A tag combination of the tag combination list: its tags.</summary>
public record ApprovedTagCombination(string[] Tags);

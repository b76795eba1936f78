namespace Oblatix.ManicTime.Shared.Tags.Labels;

/// <summary>Labels: tags that start with ':' and mark a tag combination rather than name it.</summary>
public static class TagLabels
{
	public const char Prefix = ':';

	/// <summary>The label of billable time.</summary>
	public const string Billable = ":billable";

	public static bool IsLabel(string tag)
	{
		// Leading spaces are ignored, so " :billable" is a label. A tag with ':' anywhere else is
		// not one.
		return tag.TrimStart().StartsWith(Prefix);
	}

	/// <summary>Whether the tag combination holds the billable label.</summary>
	public static bool IsBillable(string? tagCombination)
	{
		// Case is ignored, so ":Billable" counts. A null combination holds no tags.
		return (tagCombination ?? "").GetAllSingleTagsInSingleCasingFromTagCombination().Contains(Billable, StringComparer.OrdinalIgnoreCase);
	}
}

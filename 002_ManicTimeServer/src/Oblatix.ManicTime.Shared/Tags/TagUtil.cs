namespace Oblatix.ManicTime.Shared.Tags;

/// <summary>Tag combinations: tags separated by commas ("Project, Design").</summary>
public static class TagUtil
{
	/// <summary>The tags of a combination, trimmed, each once (a tag repeated in another casing keeps its first casing).</summary>
	public static string[] GetAllSingleTagsInSingleCasingFromTagCombination(this string tagCombination)
	{
		return (tagCombination ?? "")
			.Split(',')
			.Select(a => a.Trim())
			.Where(a => a.Length > 0)
			.Distinct(StringComparer.OrdinalIgnoreCase)
			.ToArray();
	}

	/// <summary>Whether a single tag can be kept: some text, without the comma that separates tags.</summary>
	public static bool IsValidTag(string tag)
	{
		return !string.IsNullOrWhiteSpace(tag) && !tag.Contains(',');
	}
}

namespace Oblatix.ManicTime.Shared.Tags;

/// <summary>Tag combinations: tags separated by commas ("Project, Design").</summary>
public static class TagUtil
{
	/// <summary>The tags of a combination, trimmed, each once (a tag repeated in another casing keeps its first casing).</summary>
	public static string[] GetAllSingleTagsInSingleCasingFromTagCombination(this string tagCombination)
	{
		// For example, " a, B ,,b " gives ["a", "B"]. Null gives an empty array.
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
		// A comma would split the tag in two once it is joined into a combination.
		return !string.IsNullOrWhiteSpace(tag) && !tag.Contains(',');
	}

	/// <summary>The name tags are shown with: the tags that are not labels, separated by ", ".</summary>
	public static string GetDisplayName(IEnumerable<string> tags)
	{
		// Labels are dropped, so "Design, :billable" is shown as "Design".
		return GetDisplayKey(tags.Where(a => !Labels.TagLabels.IsLabel(a)));
	}

	/// <summary>The tags as one tag combination, separated by ", ".</summary>
	public static string GetDisplayKey(this IEnumerable<string> tags)
	{
		// Order and repeats are kept; for example ["a ", " b"] gives "a, b".
		return string.Join(", ", tags.Select(a => a.Trim()).Where(a => a.Length > 0));
	}

	/// <summary>The labels (<see cref="Labels.TagLabels"/>) among the tags.</summary>
	public static string[] GetLabels(IEnumerable<string> tags)
	{
		return tags.Where(Labels.TagLabels.IsLabel).Select(a => a.Trim()).ToArray();
	}

	/// <summary>The tag combination as it is shown: its tags without the labels, separated by ", ".</summary>
	public static string GetTagCombinationDisplayName(string? tagCombination)
	{
		return GetDisplayName((tagCombination ?? "").GetAllSingleTagsInSingleCasingFromTagCombination());
	}

	/// <summary>The tag combination a user typed as it is kept: its tags trimmed, each once, separated by ", ".</summary>
	public static string GetTagCombinationDisplayKeyFromName(string? name)
	{
		return (name ?? "").GetAllSingleTagsInSingleCasingFromTagCombination().GetDisplayKey();
	}

	/// <summary>The tags that are not labels.</summary>
	public static string[] GetDisplayNameWithoutLabels(this string[] tags)
	{
		return tags.Where(a => !Labels.TagLabels.IsLabel(a)).ToArray();
	}

	/// <summary>
	/// The colour of a tag combination, hex digits without '#': its own, else that of its first tag that has one and
	/// does not skip it, else grey.
	/// </summary>
	public static string GetColor<T>(string? groupListColor, IEnumerable<T> groups, Func<T, string?> getColor, Func<T, bool> getSkipColor)
	{
		// An empty group list colour falls through to the groups. Groups that skip colour are
		// passed over even when they have one. A leading '#' is cut, so "#FF0000" gives "FF0000".
		return (!string.IsNullOrEmpty(groupListColor) ? groupListColor : groups.Where(a => !getSkipColor(a)).Select(getColor).FirstOrDefault(a => !string.IsNullOrEmpty(a)))?.TrimStart('#')
			?? DefaultColor;
	}

	public const string DefaultColor = "808080";
}

namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>The "tagCombinations" settings: the tag combination list clients offer for tagging.</summary>
public static class TagCombinationsAppSettingsExtensions
{
	private const string ListKey = "tagCombinations.list";

	/// <summary>The tag combinations, one a line as "Tag1, Tag2"; null when no list is set.</summary>
	public static string[]? GetTagCombinationsList(this IGlobalAppSettingsSnapshot snapshot) =>
		snapshot.Get<string[]>(ListKey);

	/// <summary>
	/// Null is stored as given, so the getter returns null again rather than an empty list.
	/// </summary>
	public static void SetTagCombinationsList(this IGlobalAppSettingsUpdater updater, string[]? value) =>
		updater.Update(ListKey, value);
}

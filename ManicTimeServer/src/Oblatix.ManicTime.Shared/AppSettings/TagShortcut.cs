using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>A tag key shortcut as kept in the user's "tagging.keyShortcuts" setting.</summary>
public record TagShortcut(char Key, string TagCombination)
{
	/// <summary>
	/// These convert both ways between the stored record and the user model, copying only Key and
	/// TagCombination.
	/// </summary>
	public static TagKeyShortcut ToTagKeyShortcut(TagShortcut tagShortcut) =>
		new() { Key = tagShortcut.Key, TagCombination = tagShortcut.TagCombination };

	public static TagShortcut FromTagKeyShortcut(TagKeyShortcut tagKeyShortcut) =>
		new(tagKeyShortcut.Key, tagKeyShortcut.TagCombination);
}

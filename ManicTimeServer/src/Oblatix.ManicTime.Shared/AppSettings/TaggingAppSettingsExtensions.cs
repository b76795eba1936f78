/*
 * Reads and writes a user's tag key shortcuts under one key; reading returns an empty array, not
 * null, when none are saved.
 */
namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>The "tagging" settings of a user.</summary>
public static class TaggingAppSettingsExtensions
{
	private const string KeyShortcutsKey = "tagging.keyShortcuts";

	public static TagShortcut[] GetTaggingKeyShortcuts(this IGlobalAppSettingsSnapshot snapshot) =>
		snapshot.Get<TagShortcut[]>(KeyShortcutsKey) ?? Array.Empty<TagShortcut>();

	public static void SetTaggingKeyShortcuts(this IGlobalAppSettingsUpdater updater, TagShortcut[] value) =>
		updater.Update(KeyShortcutsKey, value);
}

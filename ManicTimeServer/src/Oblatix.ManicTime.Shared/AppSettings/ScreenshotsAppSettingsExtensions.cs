/*
 * Reads and writes the screenshots settings, either as one ScreenshotsSettings object under
 * "screenshots" or member by member under keys beneath it.
 */
using Oblatix.ManicTime.Shared.Screenshots.Settings;

namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>The "screenshots" settings.</summary>
public static class ScreenshotsAppSettingsExtensions
{
	private const string ScreenshotsKey = "screenshots";
	private const string EnabledKey = "screenshots.enabled";
	private const string MaxScreenshotSizeKey = "screenshots.maxScreenshotSize";
	private const string QualityKey = "screenshots.quality";
	private const string MinIntervalKey = "screenshots.minInterval";

	/// <summary>
	/// When nothing is saved, the fallback has false as its first argument and null for the other
	/// three.
	/// </summary>
	public static ScreenshotsSettings GetScreenshotsSettings(this IGlobalAppSettingsSnapshot snapshot) =>
		snapshot.Get<ScreenshotsSettings>(ScreenshotsKey) ?? new ScreenshotsSettings(false, null, null, null);

	/// <summary>Replaces the saved screenshots settings; a null member falls back to its default.</summary>
	public static void SetScreenshotsSettings(this IGlobalAppSettingsUpdater updater, ScreenshotsSettings value) =>
		updater.Update(ScreenshotsKey, value);

	/// <summary>
	/// Writes only the enabled key; the other screenshot keys are not written by this call.
	/// </summary>
	public static void SetScreenshotsEnabled(this IGlobalAppSettingsUpdater updater, bool value) =>
		updater.Update(EnabledKey, value);

	/// <summary>
	/// These getters return null when the member is not saved and, unlike GetScreenshotsSettings,
	/// supply no default.
	/// </summary>
	public static int? GetScreenshotsMaxScreenshotSize(this IGlobalAppSettingsSnapshot snapshot) =>
		snapshot.Get<int?>(MaxScreenshotSizeKey);

	public static int? GetScreenshotsQuality(this IGlobalAppSettingsSnapshot snapshot) =>
		snapshot.Get<int?>(QualityKey);

	public static int? GetScreenshotsMinInterval(this IGlobalAppSettingsSnapshot snapshot) =>
		snapshot.Get<int?>(MinIntervalKey);
}

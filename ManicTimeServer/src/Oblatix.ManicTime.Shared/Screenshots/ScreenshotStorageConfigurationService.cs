/*
 * Holds a settable, process-wide name of the default screenshot storage provider.
 */
namespace Oblatix.ManicTime.Shared.Screenshots;

public static class ScreenshotStorageConfigurationService
{
	public static string DefaultProviderName { get; set; } = "LocalDisk";
}

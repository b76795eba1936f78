using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Screenshots.Storage.Entities;

namespace Oblatix.ManicTime.Shared.Screenshots.Storage;

/// <summary>
/// Where screenshots are kept on the local disk (<see cref="ScreenshotStorageConfigurationService.DefaultProviderName"/>
/// "LocalDisk"): under Screenshots in "screenshots.dir", else in the data folder, a folder a user, in it one a storage id
/// (an environment of the user), in it one a day.
/// </summary>
public class ScreenshotStorageService
{
	private readonly GlobalAppSettings _appSettings;

	public ScreenshotStorageService(GlobalAppSettings appSettings)
	{
		_appSettings = appSettings;
	}

	public string GetStorageFolder(int userId, string storageId)
	{
		var snapshot = _appSettings.GetSnapshot();
		// The "screenshots.dir" setting wins when set, else the data folder. For example, dir
		// "/shots", user 7 and storage "abc" give "/shots/Screenshots/7/abc".
		return Path.Combine(snapshot.GetScreenshotsSettings().Dir ?? snapshot.DataDir(), "Screenshots", userId.ToString(), storageId);
	}

	public CaptureFile CreateCaptureFile(int userId, string storageId, DateTimeOffset time, int width, int height, long sequence, bool? isApplicationChange, string extension)
	{
		// The day folder is the day of the time in its own offset, not in UTC. The invariant
		// culture keeps its digits and calendar the same on any server culture.
		var filePath = Path.Combine(GetStorageFolder(userId, storageId), time.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
			CaptureFile.GetFileName(time, width, height, sequence, isApplicationChange, extension));
		return new CaptureFile(filePath, userId, storageId, time, width, height, sequence, isApplicationChange);
	}
}

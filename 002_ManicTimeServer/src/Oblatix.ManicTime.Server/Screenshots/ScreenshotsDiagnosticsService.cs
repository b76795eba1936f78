using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Profiling;

namespace Oblatix.ManicTime.Server.Screenshots;

/// <summary>The screenshots kept on the local disk, a folder a user under Screenshots in the data folder.</summary>
public class ScreenshotsDiagnosticsService
{
	private readonly GlobalAppSettings _globalAppSettings;

	public ScreenshotsDiagnosticsService(GlobalAppSettings globalAppSettings)
	{
		_globalAppSettings = globalAppSettings;
	}

	public Task DeleteScreenshotsForUserAsync(string userId, CancellationToken cancellationToken)
	{
		using (Profiler.Task("ScreenshotsDiagnosticsService.DeleteScreenshotsForUserAsync"))
		{
			var folder = Path.Combine(_globalAppSettings.GetSnapshot().DataDir(), "Screenshots", userId);
			if (Directory.Exists(folder))
			{
				Directory.Delete(folder, true);
			}

			return Task.CompletedTask;
		}
	}
}

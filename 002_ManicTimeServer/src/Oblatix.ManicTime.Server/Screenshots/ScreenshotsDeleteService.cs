using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Screenshots.Storage;
using Oblatix.ManicTime.Shared.Screenshots.Storage.Entities;
using Oblatix.ManicTime.Shared.Screenshots.Storage.Events;

namespace Oblatix.ManicTime.Server.Screenshots;

/// <summary>Deletes screenshots of a user's storage folder by their sequence numbers.</summary>
public class ScreenshotsDeleteService
{
	private readonly ScreenshotStorageService _screenshotStorageService;

	public ScreenshotsDeleteService(ScreenshotStorageService screenshotStorageService)
	{
		_screenshotStorageService = screenshotStorageService;
	}

	/// <summary>Deletes the screenshots whose sequence is one of <paramref name="sequences"/> or is up to <paramref name="toSequence"/>, writing how many and why to the log.</summary>
	public Task MarkScreenshotsForDeletionAsync(int userId, string storageId, long[]? sequences, long? toSequence, ScreenshotDeleteReason reason, CancellationToken cancellationToken)
	{
		using (Profiler.Task("ScreenshotsDeleteService.MarkScreenshotsForDeletionAsync"))
		{
			var folder = _screenshotStorageService.GetStorageFolder(userId, storageId);
			var deleted = 0;
			if (Directory.Exists(folder))
			{
				foreach (var file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).ToArray())
				{
					cancellationToken.ThrowIfCancellationRequested();
					if (CaptureFile.TryParseSequence(file, out var sequence) && (sequences?.Contains(sequence) == true || sequence <= toSequence))
					{
						File.Delete(file);
						deleted++;
					}
				}
			}

			ApplicationLog.WriteInfo($"{deleted} screenshots of user {userId} deleted ({reason}).");
			return Task.CompletedTask;
		}
	}
}

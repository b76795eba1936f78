/*
 * Removes screenshot files from per-user storage folders that are found through the screenshot
 * documents. Files past the keep period go through the capture file service with the KeepDays
 * reason. Deletion by interval or by sequence instead scans the folder on disk, deletes matching
 * files directly and logs how many went.
 */
using System.Globalization;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Intervals;
using Oblatix.ManicTime.Shared.Time;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Screenshots.Storage;
using Oblatix.ManicTime.Shared.Screenshots.Storage.Entities;
using Oblatix.ManicTime.Shared.Screenshots.Storage.Events;

namespace Oblatix.ManicTime.Server.Screenshots;

/// <summary>Deletes screenshots of a user's storage folder by their sequence numbers, and those older than "screenshots.keepDays".</summary>
public class ScreenshotsDeleteService
{
	private readonly ScreenshotStorageService _screenshotStorageService;
	private readonly ScreenshotsDatabase _screenshotsDatabase;
	private readonly ScreenshotCaptureFileService _screenshotCaptureFileService;
	private readonly GlobalAppSettings _appSettings;

	public ScreenshotsDeleteService(ScreenshotStorageService screenshotStorageService, ScreenshotsDatabase screenshotsDatabase,
		ScreenshotCaptureFileService screenshotCaptureFileService, GlobalAppSettings appSettings)
	{
		_screenshotStorageService = screenshotStorageService;
		_screenshotsDatabase = screenshotsDatabase;
		_screenshotCaptureFileService = screenshotCaptureFileService;
		_appSettings = appSettings;
	}

	/// <summary>Deletes the screenshots taken (clock time of their computer) more than "screenshots.keepDays" days ago.</summary>
	public async Task DeleteOldScreenshotsAsync(CancellationToken cancellationToken)
	{
		using (Profiler.Task("ScreenshotsDeleteService.DeleteOldScreenshotsAsync"))
		{
			var keepDays = _appSettings.GetSnapshot().GetScreenshotsSettings().KeepDays;
			// Without a keepDays setting, nothing is deleted here.
			if (keepDays == null)
			{
				return;
			}

			// With keepDays 30, files before this moment 30 days ago are selected, for every
			// stored document.
			var before = DateTimeOffset.Now.AddDays(-keepDays.Value);
			foreach (var document in await _screenshotsDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false))
			{
				// The document keeps the user id as a string, which is parsed back to int with the
				// invariant culture for the capture file service.
				var files = await _screenshotCaptureFileService.GetScreenshotsInRangeAsync(int.Parse(document.UserId, CultureInfo.InvariantCulture), document.StorageId, null, before,
					CaptureFileOrder.Ascending, cancellationToken).ConfigureAwait(false);
				foreach (var file in files)
				{
					await _screenshotCaptureFileService.DeleteCaptureFileAsync(file, ScreenshotDeleteReason.KeepDays, cancellationToken).ConfigureAwait(false);
				}
			}
		}
	}

	/// <summary>Deletes the user's screenshots of the environments taken (local time) within the selections.</summary>
	public async Task MarkScreenshotsForDeletionByIntervalAsync(int userId, string[] environmentIds, Interval<DateTimeSeconds>[] selections)
	{
		using (Profiler.Task("ScreenshotsDeleteService.MarkScreenshotsForDeletionByIntervalAsync"))
		{
			var deleted = 0;
			foreach (var environmentId in environmentIds)
			{
				var document = await _screenshotsDatabase.GetAsync(userId.ToString(), environmentId, CancellationToken.None).ConfigureAwait(false);
				var folder = document == null ? null : _screenshotStorageService.GetStorageFolder(userId, document.StorageId);
				// Environments without a document, or whose folder is missing on disk, are
				// skipped.
				if (folder == null || !Directory.Exists(folder))
				{
					continue;
				}

				// The file list is copied into an array before deleting so that removals do not
				// disturb the enumeration; subfolders are included.
				foreach (var file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).ToArray())
				{
					var parts = Path.GetFileNameWithoutExtension(file).Split('_');
					// Only names with seven underscore-separated parts qualify; the first two
					// parts form the capture time in the pattern yyyy-MM-dd_HH-mm-ss. A file
					// counts when that time falls within a selection, start included and end
					// excluded, and names that do not parse are left alone.
					if (parts.Length == 7
						&& DateTime.TryParseExact(parts[0] + "_" + parts[1], "yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var time)
						&& selections.Any(a => time >= a.Start.Value && time < a.End.Value))
					{
						File.Delete(file);
						deleted++;
					}
				}
			}

			// One count is logged for all environments together, with EntityChange as the reason.
			ApplicationLog.WriteInfo($"{deleted} screenshots of user {userId} deleted ({ScreenshotDeleteReason.EntityChange}).");
		}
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
					// Cancellation is checked before each file, so files already deleted stay
					// deleted when it stops.
					cancellationToken.ThrowIfCancellationRequested();
					// Files whose names yield no sequence are kept. A null toSequence makes the
					// lifted comparison false, so only the listed sequences go; with sequences [5,
					// 7] and toSequence 3, any sequence up to 3 is deleted along with 5 and 7.
					if (CaptureFile.TryParseSequence(file, out var sequence) && (sequences?.Contains(sequence) == true || sequence <= toSequence))
					{
						File.Delete(file);
						deleted++;
					}
				}
			}

			ApplicationLog.WriteInfo($"{deleted} screenshots of user {userId} deleted ({reason}).");
			// All the work is done synchronously, so the returned task is already complete.
			return Task.CompletedTask;
		}
	}
}

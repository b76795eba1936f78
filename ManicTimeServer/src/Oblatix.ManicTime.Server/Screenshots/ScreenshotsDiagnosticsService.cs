/*
 * Reports and deletes the on-disk screenshot folders described by the documents in
 * ScreenshotsDatabase. Each document gives a numeric user id string, an environment id and a
 * storage id. ScreenshotStorageService turns the user id and storage id into a folder path.
 * Diagnostics scan that folder recursively, and deletion removes it with its contents. Deleting
 * every user's screenshots walks all documents through DeleteScreenshotFolderAsync, while
 * DeleteScreenshotsForUserAsync builds its path straight from the data directory.
 */
using System.Globalization;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Screenshots.Storage;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Shared.Profiling;

namespace Oblatix.ManicTime.Server.Screenshots;

/// <summary>The screenshots kept on the local disk, a folder a user under Screenshots in the data folder.</summary>
public class ScreenshotsDiagnosticsService
{
	private readonly GlobalAppSettings _globalAppSettings;
	private readonly ScreenshotsDatabase _screenshotsDatabase;
	private readonly ScreenshotStorageService _screenshotStorageService;

	public ScreenshotsDiagnosticsService(GlobalAppSettings globalAppSettings, ScreenshotsDatabase screenshotsDatabase, ScreenshotStorageService screenshotStorageService)
	{
		_globalAppSettings = globalAppSettings;
		_screenshotsDatabase = screenshotsDatabase;
		_screenshotStorageService = screenshotStorageService;
	}

	/// <summary>The screenshot folders of the user's devices (of every user's, when <paramref name="userId"/> is null).</summary>
	public async Task<ScreenshotsDiagnosticsViewModel[]> GetScreenshotsDiagnosticsAsync(string? userId, Func<string, string> getDeviceName, Dictionary<int, ServerUser> users,
		CancellationToken cancellationToken)
	{
		using (Profiler.Task("ScreenshotsDiagnosticsService.GetScreenshotsDiagnosticsAsync"))
		{
			// A null userId reads every document; otherwise only that user's documents are read.
			var documents = userId == null
				? await _screenshotsDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false)
				: await _screenshotsDatabase.GetByUserAsync(userId, cancellationToken).ConfigureAwait(false);
			return documents.Select(a =>
			{
				// UserId must parse as an invariant integer; a non-numeric id throws
				// FormatException and fails the whole call.
				var folder = _screenshotStorageService.GetStorageFolder(int.Parse(a.UserId, CultureInfo.InvariantCulture), a.StorageId);
				// A folder that doesn't exist yields no files, so its row shows Count 0 and
				// SizeInBytes 0; files in all subfolders are counted.
				var files = Directory.Exists(folder) ? new DirectoryInfo(folder).GetFiles("*", SearchOption.AllDirectories) : Array.Empty<FileInfo>();
				// A user id missing from users leaves User null. Null users sort before named
				// ones, and rows with the same user are ordered by device name.
				return new ScreenshotsDiagnosticsViewModel
				{
					UserId = a.UserId,
					User = users.GetValueOrDefault(int.Parse(a.UserId, CultureInfo.InvariantCulture))?.DisplayName,
					EnvironmentId = a.EnvironmentId,
					DeviceName = getDeviceName(a.EnvironmentId),
					StorageId = a.StorageId,
					Count = files.Length,
					SizeInBytes = files.Sum(b => b.Length),
					LastScreenshotTime = a.LastScreenshotTime
				};
			}).OrderBy(a => a.User).ThenBy(a => a.DeviceName).ToArray();
		}
	}

	/// <summary>Deletes every user's screenshots.</summary>
	public async Task DeleteScreenshotsAsync(CancellationToken cancellationToken)
	{
		using (Profiler.Task("ScreenshotsDiagnosticsService.DeleteScreenshotsAsync"))
		{
			// Folders are deleted one document at a time; an exception stops the loop, and folders
			// deleted before it stay deleted.
			foreach (var document in await _screenshotsDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false))
			{
				await DeleteScreenshotFolderAsync(document.UserId, document.EnvironmentId, document.StorageId, cancellationToken).ConfigureAwait(false);
			}
		}
	}

	/// <summary>Deletes the screenshots of a user's device.</summary>
	public Task DeleteScreenshotFolderAsync(string userId, string environmentId, string storageId, CancellationToken cancellationToken)
	{
		var folder = _screenshotStorageService.GetStorageFolder(int.Parse(userId, CultureInfo.InvariantCulture), storageId);
		if (Directory.Exists(folder))
		{
			// Deletes recursively. A missing folder is skipped, yet the log line below is still
			// written.
			Directory.Delete(folder, true);
		}

		ApplicationLog.WriteInfo($"Screenshots of user {userId}, environment {environmentId} deleted.");
		return Task.CompletedTask;
	}

	public Task DeleteScreenshotsForUserAsync(string userId, CancellationToken cancellationToken)
	{
		using (Profiler.Task("ScreenshotsDiagnosticsService.DeleteScreenshotsForUserAsync"))
		{
			// Removes the whole folder named by userId under DataDir()/Screenshots, without
			// reading screenshot documents and without writing to the application log.
			var folder = Path.Combine(_globalAppSettings.GetSnapshot().DataDir(), "Screenshots", userId);
			if (Directory.Exists(folder))
			{
				Directory.Delete(folder, true);
			}

			return Task.CompletedTask;
		}
	}
}

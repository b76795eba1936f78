using BitMiracle.LibJpeg;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Screenshots.Helpers;
using Oblatix.ManicTime.Shared.Screenshots.Image;
using Oblatix.ManicTime.Shared.Screenshots.Storage.Entities;
using Oblatix.ManicTime.Shared.Screenshots.Storage.Events;
using Oblatix.ManicTime.Shared.Screenshots.Storage.Helpers;

namespace Oblatix.ManicTime.Shared.Screenshots.Storage;

/// <summary>Reads and writes screenshot files (<see cref="ScreenshotStorageService"/>: a folder a day in a storage folder) and their thumbnails.</summary>
public class ScreenshotCaptureFileService
{
	private readonly ScreenshotStorageService _screenshotStorageService;

	public ScreenshotCaptureFileService(ScreenshotStorageService screenshotStorageService)
	{
		_screenshotStorageService = screenshotStorageService;
	}

	/// <summary>Writes the screenshot to its file, replacing one of the same name only once it is written in full.</summary>
	public async Task SaveScreenshotAsync(Stream stream, CaptureFile file, CancellationToken cancellationToken)
	{
		using (Profiler.Task("ScreenshotCaptureFileService.SaveScreenshotAsync"))
		{
			// The day folder may not exist yet.
			Directory.CreateDirectory(Path.GetDirectoryName(file.FilePath)!);
			// The file is written to a temporary name beside it and then moved into place. Readers
			// never see a partly written screenshot, and the move stays within one folder.
			var temporaryPath = file.FilePath + ".tmp";
			await using (var fileStream = File.Create(temporaryPath))
			{
				await stream.CopyToAsync(fileStream, cancellationToken).ConfigureAwait(false);
			}

			File.Move(temporaryPath, file.FilePath, true);
		}
	}

	/// <summary>The screenshot of that name in the day's folder; null when there is none.</summary>
	public Task<CaptureFile?> GetScreenshotAsync(int userId, string storageId, DateTime date, string fileName, CancellationToken cancellationToken)
	{
		// Path.GetFileName drops any folder part of fileName, so only the day's folder is
		// searched.
		var path = Path.Combine(_screenshotStorageService.GetStorageFolder(userId, storageId), date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
			Path.GetFileName(fileName));
		// Thumbnails are allowed here, so a thumbnail can also be fetched by name.
		return Task.FromResult(File.Exists(path) ? Create(userId, storageId, path, true) : null);
	}

	public Task<Stream> OpenDownloadScreenshotStreamAsync(string path, CancellationToken cancellationToken)
	{
		return Task.FromResult<Stream>(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, true));
	}

	/// <summary>The screenshots (not thumbnails) taken from <paramref name="from"/> to before <paramref name="to"/>, clock times of their computer.</summary>
	public Task<CaptureFile[]> GetScreenshotsInRangeAsync(int? userId, string storageId, DateTimeOffset? from, DateTimeOffset? to, CaptureFileOrder order, CancellationToken cancellationToken)
	{
		using (Profiler.Task("ScreenshotCaptureFileService.GetScreenshotsInRangeAsync"))
		{
			// A null userId throws InvalidOperationException. From and to are compared as clock
			// times, and their offsets are ignored.
			var files = GetScreenshots(userId!.Value, storageId, from?.DateTime, to?.DateTime, cancellationToken);
			// Ordering is by the clock time of each computer, not by the instant, so files from
			// different UTC offsets sort by their local times.
			return Task.FromResult((order == CaptureFileOrder.Ascending ? files.OrderBy(a => a.Time.DateTime) : files.OrderByDescending(a => a.Time.DateTime)).ToArray());
		}
	}

	/// <summary>The last screenshot taken at or before the clock time; null when there is none.</summary>
	public Task<CaptureFile?> GetSnapAtAsync(int userId, string storageId, DateTimeOffset? time, CancellationToken cancellationToken)
	{
		var at = time!.Value.DateTime;
		// The end of the range is exclusive, so one tick is added to include a screenshot taken
		// exactly at the time.
		var file = GetScreenshots(userId, storageId, null, at.AddTicks(1), cancellationToken).MaxBy(a => a.Time.DateTime);
		return Task.FromResult(file);
	}

	/// <summary>The first screenshot of the same storage taken after the file; null when there is none.</summary>
	public Task<CaptureFile?> GetNextSnapAsync(CaptureFile file, CancellationToken cancellationToken)
	{
		// The start is inclusive, so one tick is added to skip the file itself.
		var next = GetScreenshots(file.UserId, file.StorageId, file.Time.DateTime.AddTicks(1), null, cancellationToken).MinBy(a => a.Time.DateTime);
		return Task.FromResult(next);
	}

	/// <summary>The last screenshot of the same storage taken before the file; null when there is none.</summary>
	public Task<CaptureFile?> GetPreviousSnapAsync(CaptureFile file, CancellationToken cancellationToken)
	{
		// The end is exclusive, so the file itself is left out.
		var previous = GetScreenshots(file.UserId, file.StorageId, null, file.Time.DateTime, cancellationToken).MaxBy(a => a.Time.DateTime);
		return Task.FromResult(previous);
	}

	/// <summary>Makes the screenshot's thumbnail (JPEG screenshots) unless it has one; whether it has one.</summary>
	public async Task<bool> EnsureThumbnailExistsAsync(CaptureFile file, CancellationToken cancellationToken)
	{
		using (Profiler.Task("ScreenshotCaptureFileService.EnsureThumbnailExistsAsync"))
		{
			// Any existing thumbnail counts, which is why thumbnails are only ever written through
			// a temporary file.
			if (File.Exists(file.ThumbnailFilePath))
			{
				return true;
			}

			// Only .jpg and .jpeg files, in any case, get a thumbnail.
			if (!File.Exists(file.FilePath) || !Path.GetExtension(file.FilePath).ToLowerInvariant().IsAnyOf(".jpg", ".jpeg"))
			{
				return false;
			}

			try
			{
				await using var input = File.OpenRead(file.FilePath);
				var image = new JpegImage(input);
				var size = ImageSizeScalingHelper.UniformScaleByMaxResolution(new ImageSize(image.Width, image.Height), ImageSizeDefaults.ThumbnailDefaultSize);
				// An image smaller than the thumbnail size keeps its own size instead of being
				// enlarged.
				if (ImageSizeScalingHelper.IsUpscaled(size, new ImageSize(image.Width, image.Height)))
				{
					size = new ImageSize(image.Width, image.Height);
				}

				var thumbnail = Scale(image, size);
				var temporaryPath = file.ThumbnailFilePath + ".tmp";
				await using (var output = File.Create(temporaryPath))
				{
					thumbnail.WriteJpeg(output, new CompressionParameters { Quality = 80 });
				}

				// The move happens only after the thumbnail is written in full, so a failed write
				// never leaves a file that passes the check above.
				File.Move(temporaryPath, file.ThumbnailFilePath, true);
				return true;
			}
			catch (Exception e) when (e is not OperationCanceledException)
			{
				ApplicationLog.WriteError(e);
				return false;
			}
		}
	}

	/// <summary>Deletes the screenshot and its thumbnail.</summary>
	public Task DeleteCaptureFileAsync(CaptureFile file, ScreenshotDeleteReason reason, CancellationToken cancellationToken)
	{
		// File.Delete does nothing for a missing file, so a screenshot without a thumbnail is
		// deleted without error.
		File.Delete(file.FilePath);
		File.Delete(file.ThumbnailFilePath);
		ApplicationLog.WriteInfo($"Screenshot {Path.GetFileName(file.FilePath)} of user {file.UserId} deleted ({reason}).");
		return Task.CompletedTask;
	}

	/// <summary>The image scaled to the size, each pixel the average of the pixels it covers.</summary>
	private static JpegImage Scale(JpegImage image, ImageSize size)
	{
		var components = image.ComponentsPerSample;
		var sums = new long[size.Height, size.Width * components];
		var counts = new int[size.Height, size.Width];
		for (var y = 0; y < image.Height; y++)
		{
			var row = image.GetRow(y);
			// The long arithmetic avoids int overflow. Source rows map in order onto target rows:
			// with 1080 rows into 180, rows 0 to 5 go to row 0.
			var targetY = (int)((long)y * size.Height / image.Height);
			for (var x = 0; x < image.Width; x++)
			{
				var targetX = (int)((long)x * size.Width / image.Width);
				var sample = row.GetAt(x);
				for (var c = 0; c < components; c++)
				{
					sums[targetY, targetX * components + c] += sample.GetComponent(c);
				}

				counts[targetY, targetX]++;
			}
		}

		var rows = new SampleRow[size.Height];
		for (var y = 0; y < size.Height; y++)
		{
			var bytes = new byte[size.Width * components];
			for (var x = 0; x < size.Width; x++)
			{
				for (var c = 0; c < components; c++)
				{
					// Math.Max guards the division for a target pixel that no source pixel falls
					// in.
					bytes[x * components + c] = (byte)(sums[y, x * components + c] / Math.Max(1, counts[y, x]));
				}
			}

			rows[y] = new SampleRow(bytes, size.Width, image.BitsPerComponent, image.ComponentsPerSample);
		}

		return new JpegImage(rows, image.Colorspace);
	}

	private IEnumerable<CaptureFile> GetScreenshots(int userId, string storageId, DateTime? from, DateTime? to, CancellationToken cancellationToken)
	{
		var folder = _screenshotStorageService.GetStorageFolder(userId, storageId);
		if (!Directory.Exists(folder))
		{
			return Array.Empty<CaptureFile>();
		}

		var files = new List<CaptureFile>();
		foreach (var dayFolder in Directory.EnumerateDirectories(folder))
		{
			cancellationToken.ThrowIfCancellationRequested();
			// Folders not named by a date are skipped. A day folder is read when its day can hold
			// times from from up to before to. A to at midnight skips that day's folder.
			if (!DateTime.TryParseExact(Path.GetFileName(dayFolder), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var day)
				|| (from != null && day.AddDays(1) <= from.Value.Date) || (to != null && day >= to))
			{
				continue;
			}

			// Files whose names do not parse, and thumbnails, are skipped.
			files.AddRange(Directory.EnumerateFiles(dayFolder)
				.Select(a => Create(userId, storageId, a, false))
				.Where(a => a != null && (from == null || a.Time.DateTime >= from) && (to == null || a.Time.DateTime < to))
				.Select(a => a!));
		}

		return files;
	}

	/// <summary>The screenshot of the file; null for a file that is not one (a thumbnail, unless <paramref name="allowThumbnail"/>).</summary>
	private CaptureFile? Create(int userId, string storageId, string path, bool allowThumbnail)
	{
		// A thumbnail is accepted only when allowThumbnail is set.
		if (!CaptureFileHelper.TryParseFileName(Path.GetFileName(path), out var time, out var width, out var height, out var sequence, out var isApplicationChange,
				out var extension, out var isThumbnail) || (isThumbnail && !allowThumbnail))
		{
			return null;
		}

		// A screenshot is built by the storage service from the parsed name, while a thumbnail
		// keeps the path it was found at.
		var file = _screenshotStorageService.CreateCaptureFile(userId, storageId, time, width, height, sequence, isApplicationChange, extension);
		return isThumbnail ? new CaptureFile(path, userId, storageId, time, width, height, sequence, isApplicationChange) : file;
	}
}

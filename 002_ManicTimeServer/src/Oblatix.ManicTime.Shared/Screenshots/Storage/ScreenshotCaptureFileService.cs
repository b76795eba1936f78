using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Screenshots.Storage.Entities;

namespace Oblatix.ManicTime.Shared.Screenshots.Storage;

/// <summary>Reads and writes screenshot files.</summary>
public class ScreenshotCaptureFileService
{
	/// <summary>Writes the screenshot to its file, replacing one of the same name only once it is written in full.</summary>
	public async Task SaveScreenshotAsync(Stream stream, CaptureFile file, CancellationToken cancellationToken)
	{
		using (Profiler.Task("ScreenshotCaptureFileService.SaveScreenshotAsync"))
		{
			Directory.CreateDirectory(Path.GetDirectoryName(file.FilePath)!);
			var temporaryPath = file.FilePath + ".tmp";
			await using (var fileStream = File.Create(temporaryPath))
			{
				await stream.CopyToAsync(fileStream, cancellationToken).ConfigureAwait(false);
			}

			File.Move(temporaryPath, file.FilePath, true);
		}
	}
}

using Oblatix.ManicTime.Shared.Screenshots.Storage.Entities;

namespace Oblatix.ManicTime.Shared.Screenshots;

/// <summary>The web UI's addresses of a timeline's screenshot and of its thumbnail.</summary>
public interface IScreenshotUrlProvider
{
	/// <summary>
	/// FullSizeUrl is for the screenshot itself, and ThumbnailUrl for its thumbnail.
	/// </summary>
	string FullSizeUrl(string timelineKey, string environmentId, CaptureFile file);

	string ThumbnailUrl(string timelineKey, string environmentId, CaptureFile file);
}

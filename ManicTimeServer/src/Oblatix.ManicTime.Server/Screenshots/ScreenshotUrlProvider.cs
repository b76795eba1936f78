/*
 * Builds absolute web UI addresses for a capture file's full-size image or thumbnail; the two
 * differ only in which file path supplies the name.
 */
using System.Globalization;
using Oblatix.ManicTime.Server.Web;
using Oblatix.ManicTime.Shared.Screenshots;
using Oblatix.ManicTime.Shared.Screenshots.Storage.Entities;

namespace Oblatix.ManicTime.Server.Screenshots;

/// <summary>The web UI's screenshot addresses: "ui-api/analytics/timelines/screenshot/{timelineKey}/{userId}/{environmentId}/{day}/{fileName}".</summary>
public class ScreenshotUrlProvider : IScreenshotUrlProvider
{
	private readonly UrlHelper _urlHelper;

	public ScreenshotUrlProvider(UrlHelper urlHelper)
	{
		_urlHelper = urlHelper;
	}

	public string FullSizeUrl(string timelineKey, string environmentId, CaptureFile file)
	{
		return CreateUrl(timelineKey, environmentId, file, file.FilePath);
	}

	public string ThumbnailUrl(string timelineKey, string environmentId, CaptureFile file)
	{
		return CreateUrl(timelineKey, environmentId, file, file.ThumbnailFilePath);
	}

	private string CreateUrl(string timelineKey, string environmentId, CaptureFile file, string path)
	{
		// The day comes from the capture time's own clock reading, formatted with the invariant
		// culture so it does not vary with the server's locale.
		var day = file.Time.DateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
		// Only the file name is kept from the path, and the key, environment and file name are
		// escaped so slashes or spaces in them cannot break the path segments.
		return _urlHelper.GetAbsoluteUrl(
			$"/ui-api/analytics/timelines/screenshot/{Uri.EscapeDataString(timelineKey)}/{file.UserId}/{Uri.EscapeDataString(environmentId)}/{day}/{Uri.EscapeDataString(Path.GetFileName(path))}");
	}
}

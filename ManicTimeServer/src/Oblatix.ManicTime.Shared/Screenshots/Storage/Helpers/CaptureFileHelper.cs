/*
 * Parses the screenshot file names that CaptureFile.GetFileName writes. It strips the thumbnail
 * suffix first, so a thumbnail gives the same values as its screenshot.
 */
using System.Globalization;
using Oblatix.ManicTime.Shared.Screenshots.Storage.Entities;

namespace Oblatix.ManicTime.Shared.Screenshots.Storage.Helpers;

public static class CaptureFileHelper
{
	/// <summary>The suffix before the extension that marks a screenshot's thumbnail ("....thumbnail.jpg").</summary>
	public const string ThumbnailSuffix = ".thumbnail";

	/// <summary>Reads a file name of <see cref="CaptureFile.GetFileName"/>, or of its thumbnail.</summary>
	public static bool TryParseFileName(string fileName, out DateTimeOffset time, out int width, out int height, out long sequence, out bool? isApplicationChange,
		out string extension, out bool isThumbnail)
	{
		// Every out value gets a default first, so all are set even when parsing fails. Extension
		// and isThumbnail are filled either way.
		time = default;
		width = height = 0;
		sequence = 0;
		isApplicationChange = null;
		extension = Path.GetExtension(fileName);
		var name = Path.GetFileNameWithoutExtension(fileName);
		isThumbnail = name.EndsWith(ThumbnailSuffix, StringComparison.OrdinalIgnoreCase);
		if (isThumbnail)
		{
			name = name[..^ThumbnailSuffix.Length];
		}

		// Seven parts are expected. Parts 0 and 1 join back into the date and clock time, part 2
		// is the offset in minutes, parts 3 to 5 are width, height and sequence, and part 6 is the
		// application change flag.
		var parts = name.Split('_');
		if (parts.Length != 7
			|| !DateTime.TryParseExact(parts[0] + "_" + parts[1], "yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var localTime)
			|| !int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var offsetMinutes)
			|| !int.TryParse(parts[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out width)
			|| !int.TryParse(parts[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out height)
			|| !long.TryParse(parts[5], NumberStyles.Integer, CultureInfo.InvariantCulture, out sequence)
			|| parts[6] is not ("1" or "0" or "n"))
		{
			return false;
		}

		// The offset minutes from the name rebuild the UTC offset of the local time.
		time = new DateTimeOffset(localTime, TimeSpan.FromMinutes(offsetMinutes));
		isApplicationChange = parts[6] switch { "1" => true, "0" => false, _ => null };
		return true;
	}
}

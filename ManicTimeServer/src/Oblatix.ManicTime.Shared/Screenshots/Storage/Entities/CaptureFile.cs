using System.Globalization;

namespace Oblatix.ManicTime.Shared.Screenshots.Storage.Entities;

/// <summary>
/// A screenshot file: whose (user, storage folder), when it was taken, its size, its sequence number among the
/// environment's screenshots and whether the active application had just changed, all written in its file name
/// (<see cref="GetFileName"/>) under <see cref="FilePath"/>.
/// </summary>
public class CaptureFile
{
	public CaptureFile(string filePath, int userId, string storageId, DateTimeOffset time, int width, int height, long sequence, bool? isApplicationChange)
	{
		FilePath = filePath;
		UserId = userId;
		StorageId = storageId;
		Time = time;
		Width = width;
		Height = height;
		Sequence = sequence;
		IsApplicationChange = isApplicationChange;
	}

	public string FilePath { get; }

	public int UserId { get; }

	public string StorageId { get; }

	public DateTimeOffset Time { get; }

	public int Width { get; }

	public int Height { get; }

	public long Sequence { get; }

	public bool? IsApplicationChange { get; }

	public CaptureFileKey Key => new(Time, Width, Height);

	/// <summary>Its thumbnail's file, beside it ("{name}.thumbnail{extension}").</summary>
	public string ThumbnailFilePath => Path.ChangeExtension(FilePath, null) + Helpers.CaptureFileHelper.ThumbnailSuffix + Path.GetExtension(FilePath);

	/// <summary>"{local time yyyy-MM-dd_HH-mm-ss}_{UTC offset minutes}_{width}_{height}_{sequence}_{1, 0 or n: application changed}{extension}".</summary>
	public static string GetFileName(DateTimeOffset time, int width, int height, long sequence, bool? isApplicationChange, string extension)
	{
		// "n" keeps an unknown value apart from false, and TryParseFileName reads it back as null.
		var applicationChange = isApplicationChange switch { true => "1", false => "0", null => "n" };
		// The date and the time are joined by "_", so the name splits into seven parts on "_",
		// with the sequence at index 5. The offset is in minutes and may be negative: +02:00 gives
		// "120" and −05:30 gives "-330". Invariant culture keeps the digits and separators fixed.
		return string.Create(CultureInfo.InvariantCulture,
			$"{time.DateTime:yyyy-MM-dd_HH-mm-ss}_{(int)time.Offset.TotalMinutes}_{width}_{height}_{sequence}_{applicationChange}{extension}");
	}

	/// <summary>The sequence number written in a file name of <see cref="GetFileName"/>.</summary>
	public static bool TryParseSequence(string fileName, out long sequence)
	{
		var parts = Path.GetFileNameWithoutExtension(fileName).Split('_');
		sequence = 0;
		// Only a name of exactly seven parts is read; anything else returns false with sequence 0.
		return parts.Length == 7 && long.TryParse(parts[5], NumberStyles.Integer, CultureInfo.InvariantCulture, out sequence);
	}
}

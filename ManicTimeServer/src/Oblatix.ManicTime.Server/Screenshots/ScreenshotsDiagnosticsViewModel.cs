namespace Oblatix.ManicTime.Server.Screenshots;

/// <summary>The screenshots kept for a user's device: where, how many and how much disk they take.</summary>
public class ScreenshotsDiagnosticsViewModel
{
	public string? UserId { get; set; }

	/// <summary>
	/// Null when the user is not known.
	/// </summary>
	public string? User { get; set; }

	public string? EnvironmentId { get; set; }

	public string? DeviceName { get; set; }

	public string? StorageId { get; set; }

	public int Count { get; set; }

	/// <summary>
	/// The total length of all files in the folder and its subfolders.
	/// </summary>
	public long SizeInBytes { get; set; }

	public DateTimeOffset? LastScreenshotTime { get; set; }
}

namespace Oblatix.ManicTime.Shared.Screenshots.Storage;

/// <summary>The order screenshots are listed in, by the time they were taken.</summary>
public enum CaptureFileOrder
{
	/// <summary>
	/// Ascending means the earliest first, by the local clock time in the file name.
	/// </summary>
	Ascending,
	Descending
}

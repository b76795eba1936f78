namespace Oblatix.ManicTime.Shared.Screenshots.Image;

/// <summary>
/// Thumbnails keep their proportions within 320x200 and are never scaled up.
/// </summary>
public static class ImageSizeDefaults
{
	/// <summary>The most a screenshot's thumbnail is, either way.</summary>
	public static readonly ImageSize ThumbnailDefaultSize = new(320, 200);
}

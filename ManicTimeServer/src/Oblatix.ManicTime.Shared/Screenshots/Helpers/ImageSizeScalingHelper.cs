using Oblatix.ManicTime.Shared.Screenshots.Image;

namespace Oblatix.ManicTime.Shared.Screenshots.Helpers;

public static class ImageSizeScalingHelper
{
	/// <summary>The size scaled, keeping its proportions, to the largest that fits in <paramref name="maxSize"/>.</summary>
	public static ImageSize UniformScaleByMaxResolution(ImageSize size, ImageSize maxSize)
	{
		// The smaller ratio keeps both sides within the maximum. For 1920x1080 into 320x200,
		// min(0.1667, 0.185) gives 320x180. The scale exceeds 1 for smaller images.
		var scale = Math.Min((double)maxSize.Width / size.Width, (double)maxSize.Height / size.Height);
		// Rounding is kept to at least 1 pixel each way.
		return new ImageSize(Math.Max(1, (int)Math.Round(size.Width * scale)), Math.Max(1, (int)Math.Round(size.Height * scale)));
	}

	/// <summary>Whether the scaled size is larger than the original.</summary>
	public static bool IsUpscaled(ImageSize scaled, ImageSize original)
	{
		return scaled.Width > original.Width || scaled.Height > original.Height;
	}
}

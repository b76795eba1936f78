namespace Oblatix.ManicTime.Shared.ImageServiceProvider;

/// <summary>Makes the images the reports show.</summary>
public interface IImageServiceProvider
{
	/// <summary>A PNG of the size filled with the colour ("RRGGBB" hex digits); transparent when the colour is null.</summary>
	byte[] CreateRectangle(int width, int height, string? color);
}

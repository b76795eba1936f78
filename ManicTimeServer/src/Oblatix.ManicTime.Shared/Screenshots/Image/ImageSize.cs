/*
 * Holds an image's width and height, used when scaling screenshot thumbnails.
 */
namespace Oblatix.ManicTime.Shared.Screenshots.Image;

public record ImageSize(int Width, int Height);

/*
 * Checks whether a value equals any of the given values.
 */
namespace Oblatix.ManicTime.Shared;

public static class ObjectExtensions
{
	public static bool IsAnyOf<T>(this T value, params T[] values)
	{
		return values.Contains(value);
	}
}

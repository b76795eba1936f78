/*
 * Returns the current local time with its offset, or the current UTC time.
 */
namespace Oblatix.ManicTime.Shared;

public static class Clock
{
	public static DateTimeOffset Now()
	{
		return DateTimeOffset.Now;
	}

	public static DateTime DateTimeUtcNow()
	{
		return DateTime.UtcNow;
	}
}

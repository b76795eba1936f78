namespace Oblatix.ManicTime.Shared;

public static class Clock
{
	public static DateTime DateTimeUtcNow()
	{
		return DateTime.UtcNow;
	}
}

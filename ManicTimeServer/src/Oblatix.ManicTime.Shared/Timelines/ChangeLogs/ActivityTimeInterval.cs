namespace Oblatix.ManicTime.Shared.Timelines.ChangeLogs;

/// <summary>A time span an activity is given, as local clock times.</summary>
public record ActivityTimeInterval(DateTime StartLocal, DateTime EndLocal)
{
	/// <summary>The span between the clock times of the two, to the second; null when it is empty or reversed.</summary>
	public static ActivityTimeInterval? CreateValidOrNull(DateTimeOffset from, DateTimeOffset to)
	{
		// The clock times are kept as written, and the offsets are dropped, not converted.
		var start = Trim(from.DateTime);
		var end = Trim(to.DateTime);
		// A span that is empty after trimming gives null: 10:00:00.2 to 10:00:00.9 does.
		return start < end ? new ActivityTimeInterval(start, end) : null;
	}

	private static DateTime Trim(DateTime time)
	{
		// The kind is reset to Unspecified, whatever it was.
		return new DateTime(time.Ticks - time.Ticks % TimeSpan.TicksPerSecond, DateTimeKind.Unspecified);
	}
}

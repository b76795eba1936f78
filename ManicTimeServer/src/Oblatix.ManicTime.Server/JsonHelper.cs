namespace Oblatix.ManicTime.Server;

/// <summary>
/// Times as the web UI sends and reads them: milliseconds since 1970-01-01 of the local clock time (a JavaScript date in UTC
/// that shows the clock time).
/// </summary>
public static class JsonHelper
{
	private static readonly DateTime Epoch = new(1970, 1, 1, 0, 0, 0, DateTimeKind.Unspecified);

	/// <summary>
	/// Ticks are used as they stand and Kind is not converted, so a UTC value counts its UTC clock
	/// time. Fractions of a millisecond are truncated.
	/// </summary>
	public static long ToJsonDateTime(DateTime time)
	{
		return (long)(DateTime.SpecifyKind(time, DateTimeKind.Unspecified) - Epoch).TotalMilliseconds;
	}

	/// <summary>The clock time of <paramref name="time"/>, whatever its offset.</summary>
	public static long ToJsonDateTime(DateTimeOffset time)
	{
		// Offset dropped: 01:00 on 1970-01-02 at +02:00 gives 90,000,000 (25 h), not the UTC
		// 82,800,000.
		return ToJsonDateTime(time.DateTime);
	}

	/// <summary>The clock time, as a time of offset zero; null for null.</summary>
	public static DateTimeOffset? FromJsonDateTime(long? milliseconds)
	{
		// Values outside the DateTime range throw ArgumentOutOfRangeException.
		return milliseconds == null ? null : new DateTimeOffset(Epoch.AddMilliseconds(milliseconds.Value), TimeSpan.Zero);
	}
}

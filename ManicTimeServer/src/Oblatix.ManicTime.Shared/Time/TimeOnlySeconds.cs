namespace Oblatix.ManicTime.Shared.Time;

/// <summary>A time of day to the whole second: the seconds since midnight, 0 to 86 399.</summary>
public readonly record struct TimeOnlySeconds : IComparable<TimeOnlySeconds>
{
	public const long SecondsPerDay = 86_400;

	public TimeOnlySeconds(long secondsSinceMidnight)
	{
		// The double modulo maps any count, negatives included, into 0 to 86 399: -3 600 becomes
		// 82 800 (23:00), and 90 000 becomes 3 600.
		SecondsSinceMidnight = (secondsSinceMidnight % SecondsPerDay + SecondsPerDay) % SecondsPerDay;
	}

	public long SecondsSinceMidnight { get; }

	public int CompareTo(TimeOnlySeconds other) => SecondsSinceMidnight.CompareTo(other.SecondsSinceMidnight);

	/// <summary>The time from <paramref name="start"/> to <paramref name="end"/>, over midnight when the end is earlier; zero when they are equal.</summary>
	public static TimeSpanSeconds operator -(TimeOnlySeconds end, TimeOnlySeconds start) =>
		new((end.SecondsSinceMidnight - start.SecondsSinceMidnight + SecondsPerDay) % SecondsPerDay);

	/// <summary>
	/// The cast drops the fraction of a second.
	/// </summary>
	public static explicit operator TimeOnlySeconds(TimeOnly value) => new((long)value.ToTimeSpan().TotalSeconds);

	/// <summary>The time since midnight.</summary>
	public TimeSpanSeconds ToTimeSpanSeconds() => new(SecondsSinceMidnight);

	public TimeSpan ToTimeSpan() => TimeSpan.FromSeconds(SecondsSinceMidnight);

	public override string ToString() => TimeOnly.FromTimeSpan(ToTimeSpan()).ToString("HH:mm:ss");
}

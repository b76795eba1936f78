/*
 * Keeps a duration as a count of whole seconds, with arithmetic and comparisons on that count and
 * conversions to and from long and TimeSpan. Converting to TimeSpan is implicit, while converting
 * from a TimeSpan is explicit and drops the fraction of a second.
 */
namespace Oblatix.ManicTime.Shared.Time;

/// <summary>A duration to the whole second.</summary>
public readonly record struct TimeSpanSeconds(long TotalSeconds) : IComparable<TimeSpanSeconds>
{
	public static TimeSpanSeconds Zero => default;

	public static TimeSpanSeconds FromSeconds(long seconds) => new(seconds);

	public int CompareTo(TimeSpanSeconds other) => TotalSeconds.CompareTo(other.TotalSeconds);

	public static TimeSpanSeconds operator +(TimeSpanSeconds a, TimeSpanSeconds b) => new(a.TotalSeconds + b.TotalSeconds);

	public static TimeSpanSeconds operator -(TimeSpanSeconds a, TimeSpanSeconds b) => new(a.TotalSeconds - b.TotalSeconds);

	public static bool operator >(TimeSpanSeconds a, TimeSpanSeconds b) => a.TotalSeconds > b.TotalSeconds;

	public static bool operator <(TimeSpanSeconds a, TimeSpanSeconds b) => a.TotalSeconds < b.TotalSeconds;

	public static bool operator >=(TimeSpanSeconds a, TimeSpanSeconds b) => a.TotalSeconds >= b.TotalSeconds;

	public static bool operator <=(TimeSpanSeconds a, TimeSpanSeconds b) => a.TotalSeconds <= b.TotalSeconds;

	public static explicit operator long(TimeSpanSeconds value) => value.TotalSeconds;

	public static explicit operator TimeSpanSeconds(long seconds) => new(seconds);

	/// <summary>The whole seconds of the time span.</summary>
	public static explicit operator TimeSpanSeconds(TimeSpan value) => new((long)value.TotalSeconds);

	/// <summary>
	/// Implicit because whole seconds need no rounding, unlike the explicit cast from TimeSpan
	/// above, where (long) truncates toward zero: 1.9 s gives 1 and -1.9 s gives -1.
	/// </summary>
	public static implicit operator TimeSpan(TimeSpanSeconds value) => TimeSpan.FromSeconds(value.TotalSeconds);

	/// <summary>
	/// Prints the bare count, so 90 seconds shows as "90", not as a clock time.
	/// </summary>
	public override string ToString() => TotalSeconds.ToString();
}

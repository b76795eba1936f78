namespace Oblatix.ManicTime.Shared.Time;

/// <summary>A local date and time to the whole second.</summary>
public readonly record struct DateTimeSeconds : IComparable<DateTimeSeconds>
{
	public DateTimeSeconds(DateTime value)
	{
		// Drops the fraction of a second and keeps the kind: 10:15:30.9 becomes 10:15:30, so it is
		// never rounded up.
		Value = new DateTime(value.Ticks - value.Ticks % TimeSpan.TicksPerSecond, value.Kind);
	}

	public DateTime Value { get; }

	public int CompareTo(DateTimeSeconds other) => Value.CompareTo(other.Value);

	public static explicit operator DateTimeSeconds(DateTime value) => new(value);

	/// <summary>The clock time of the value, to the second.</summary>
	public static explicit operator DateTimeSeconds(DateTimeOffset value) => new(value.DateTime);

	public static explicit operator DateTimeSeconds(DateTimeOffset? value) => new(value!.Value.DateTime);

	public static implicit operator DateTime(DateTimeSeconds value) => value.Value;
}

namespace Oblatix.ManicTime.Shared.Time;

/// <summary>A local date and time to the whole second.</summary>
public readonly record struct DateTimeSeconds
{
	public DateTimeSeconds(DateTime value)
	{
		Value = new DateTime(value.Ticks - value.Ticks % TimeSpan.TicksPerSecond, value.Kind);
	}

	public DateTime Value { get; }
}

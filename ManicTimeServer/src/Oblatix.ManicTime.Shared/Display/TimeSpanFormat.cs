namespace Oblatix.ManicTime.Shared.Display;

/// <summary>How durations are shown: 1:30:00, or 1.5 hours.</summary>
public enum TimeSpanFormat
{
	/// <summary>
	/// The zero value, so unset settings show hours, minutes and seconds.
	/// </summary>
	HoursMinutesSeconds,
	HoursDecimal
}

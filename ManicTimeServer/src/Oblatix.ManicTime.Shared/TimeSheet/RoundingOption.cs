namespace Oblatix.ManicTime.Shared.TimeSheet;

/// <summary>How a timesheet rounds its totals to the rounding accuracy.</summary>
public enum RoundingOption
{
	None = 0,
	/// <summary>
	/// Halves round away from zero.
	/// </summary>
	Nearest = 1,
	Up = 2,
	Down = 3
}

/*
 * Rounds a timesheet total in seconds to a multiple of the accuracy. The total passes through
 * unchanged when rounding is off, the accuracy is not positive, or the option is None.
 */
namespace Oblatix.ManicTime.Shared.TimeSheet;

/// <summary>How a timesheet rounds each of its totals (in seconds).</summary>
public record TimeSheetRounding(bool Enabled, int AccuracyInSeconds, RoundingOption RoundingOption, bool NeverRoundToZero)
{
	public int Round(int seconds)
	{
		if (!Enabled || AccuracyInSeconds <= 0 || RoundingOption == RoundingOption.None)
		{
			return seconds;
		}

		var units = (double)seconds / AccuracyInSeconds;
		var rounded = RoundingOption switch
		{
			RoundingOption.Up => (int)Math.Ceiling(units),
			RoundingOption.Down => (int)Math.Floor(units),
			_ => (int)Math.Round(units, MidpointRounding.AwayFromZero)
		} * AccuracyInSeconds;

		// A positive total that rounds to zero, such as 100 s to the nearest 900 s, becomes one
		// step of 900 when NeverRoundToZero is set.
		return rounded == 0 && seconds > 0 && NeverRoundToZero ? AccuracyInSeconds : rounded;
	}
}

namespace Oblatix.ManicTime.Server.Settings;

/// <summary>What counts as a user's active (work) time.</summary>
public enum ActiveTimeSource
{
	/// <summary>
	/// ComputerUsage is 0, the value of an unset field.
	/// </summary>
	ComputerUsage,
	Tags,
	Both,
	AverageStartEndTime
}

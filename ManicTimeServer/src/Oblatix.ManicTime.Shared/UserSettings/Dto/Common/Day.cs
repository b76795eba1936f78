namespace Oblatix.ManicTime.Shared.UserSettings.Dto.Common;

/// <summary>A day of a tracking schedule (<see cref="DayOfWeek"/> 0 = Sunday) and the times of day tracking is on.</summary>
public class Day
{
	/// <summary>
	/// Because of params, a day given no ranges gets an empty TrackingEnabled array.
	/// </summary>
	public Day(int dayOfWeek, params TrackingEnabledDto[] trackingEnabled)
	{
		DayOfWeek = dayOfWeek;
		TrackingEnabled = trackingEnabled;
	}

	public int DayOfWeek { get; }

	public TrackingEnabledDto[] TrackingEnabled { get; }
}

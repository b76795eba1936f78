namespace Oblatix.ManicTime.Shared.Timelines.Diagnostics;

/// <summary>A device (environment) of a user, as the reports name it.</summary>
public static class TimelineDevice
{
	/// <summary>The device as the user's: "User (Device)".</summary>
	public static string CreateName(string? deviceName, string userDisplayName)
	{
		return string.IsNullOrEmpty(deviceName) ? userDisplayName : $"{userDisplayName} ({deviceName})";
	}
}

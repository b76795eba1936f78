namespace Oblatix.ManicTime.Shared.Timelines.Diagnostics;

/// <summary>A device (environment) of a user, as the reports name it.</summary>
public static class TimelineDevice
{
	/// <summary>The id of a user's device as the reports send it, read back as a team member: "UserId;EnvironmentId".</summary>
	public static string CreateId(int userId, string environmentId)
	{
		// User 5 on environment "abc" gives "5;abc", with ';' between the two parts.
		return $"{userId};{environmentId}";
	}

	/// <summary>The device as the user's: "User (Device)".</summary>
	public static string CreateName(string? deviceName, string userDisplayName)
	{
		// A null or empty device name gives the user's name alone.
		return string.IsNullOrEmpty(deviceName) ? userDisplayName : $"{userDisplayName} ({deviceName})";
	}
}

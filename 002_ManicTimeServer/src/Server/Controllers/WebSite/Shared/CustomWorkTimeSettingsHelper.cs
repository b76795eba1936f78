namespace Oblatix.ManicTime.Server.Controllers.WebSite.Shared;

/// <summary>The work time of users that have one of their own (custom work time settings) instead of the server's.</summary>
public static class CustomWorkTimeSettingsHelper
{
	/// <summary>The expected work time of the user in seconds, when it has its own; null when the server's applies.</summary>
	public static int? GetExpectedDurationForUser(int userId, Dictionary<int, int> expectedWorkHoursByUser)
	{
		return expectedWorkHoursByUser.TryGetValue(userId, out var seconds) ? seconds : null;
	}
}

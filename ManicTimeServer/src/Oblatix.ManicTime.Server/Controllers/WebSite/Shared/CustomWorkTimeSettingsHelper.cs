using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DayStartShifting;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Shared;

/// <summary>The work time of users that have one of their own (custom work time settings) instead of the server's.</summary>
public static class CustomWorkTimeSettingsHelper
{
	/// <summary>The expected work time of the user in seconds, when it has its own; null when the server's applies.</summary>
	public static int? GetExpectedDurationForUser(int userId, Dictionary<int, int> expectedWorkHoursByUser)
	{
		// A user without an entry gets null, meaning the server's work time applies.
		return expectedWorkHoursByUser.TryGetValue(userId, out var seconds) ? seconds : null;
	}

	/// <summary>The required presence (from, to: seconds of the shifted day) of the user, its own or else the default.</summary>
	public static Tuple<int?, int?> GetRequiredPresenceForUser(int userId, int? defaultPresenceFrom, int? defaultPresenceTo, Dictionary<int, Tuple<int, int>> expectedPresenceByUser)
	{
		// A user's own presence always has both ends. The defaults may be null.
		return expectedPresenceByUser.TryGetValue(userId, out var presence)
			? new Tuple<int?, int?>(presence.Item1, presence.Item2)
			: new Tuple<int?, int?>(defaultPresenceFrom, defaultPresenceTo);
	}

	/// <summary>The users with a required presence of their own: from, to in seconds of the shifted day.</summary>
	public static Dictionary<int, Tuple<int, int>> GetExpectedPresenceByUser(IGlobalAppSettingsSnapshot settings)
	{
		var dayStartShift = settings.GetDayStartShift();
		// A missing custom list counts as none. Only enabled presences with both times count. Two
		// entries for one OwnerId make ToDictionary throw.
		return (settings.GetWorkTimeCustomWorkTime() ?? new List<CustomWorkTimeSettings>())
			.Where(a => a.RequiredPresence is { Enabled: true, StartTimeOfDay: not null, EndTimeOfDay: not null })
			.ToDictionary(
				a => a.OwnerId,
				a => Tuple.Create(
					a.RequiredPresence.StartTimeOfDay!.Value.StartTimeSpanToSecondsWithDayStartShift(dayStartShift),
					a.RequiredPresence.EndTimeOfDay!.Value.EndTimeSpanToSecondsWithDayStartShift(dayStartShift)));
	}

	/// <summary>The users with expected work hours of their own, in seconds.</summary>
	public static Dictionary<int, int> GetExpectedWorkHoursByUser(IGlobalAppSettingsSnapshot settings)
	{
		// A missing list counts as none. Only enabled entries with hours count, and each owner
		// must appear once.
		return (settings.GetWorkTimeCustomWorkTime() ?? new List<CustomWorkTimeSettings>())
			.Where(a => a.ExpectedWorkHours is { Enabled: true, Hours: not null })
			.ToDictionary(a => a.OwnerId, a => a.ExpectedWorkHours.Hours!.Value.ExpectedWorkHoursToSeconds());
	}
}

using Oblatix.ManicTime.Shared.Timelines.Diagnostics;

namespace Oblatix.ManicTime.Shared.Timelines;

public static class TimelineExtensions
{
	/// <summary>The timeline property that makes a timeline private: only its owner sees what it holds.</summary>
	public const string IsPrivatePropertyName = "isPrivate";

	public static bool IsTimelinePrivate(this Timeline timeline)
	{
		// Name and value are compared ignoring case, so "IsPrivate" = "TRUE" counts. Any other
		// value, or no such property, means the timeline is not private.
		return timeline.Properties.Any(a => string.Equals(a.Name, IsPrivatePropertyName, StringComparison.OrdinalIgnoreCase)
			&& string.Equals(a.Value, "true", StringComparison.OrdinalIgnoreCase));
	}

	/// <summary>The name of the device the timeline comes from: its environment's, else the environment id.</summary>
	public static string GetDeviceDisplayName(this Timeline timeline, TimelineEnvironment? timelineEnvironment = null)
	{
		// With no environment given, the raw environment id is shown.
		return timelineEnvironment?.DeviceDisplayName ?? timeline.EnvironmentId;
	}
}

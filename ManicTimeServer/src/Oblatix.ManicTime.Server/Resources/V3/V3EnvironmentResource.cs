/*
 * Flattens a timeline environment into its API form, taking the display name from the timeline
 * environment and the id, system name and operating system from its nested Environment.
 */
using Oblatix.ManicTime.Shared.Timelines.Diagnostics;

namespace Oblatix.ManicTime.Server.Resources.V3;

/// <summary>The environment (computer) a timeline comes from.</summary>
public class V3EnvironmentResource
{
	public string? EnvironmentId { get; set; }

	public string? DeviceDisplayName { get; set; }

	public string? DeviceSystemName { get; set; }

	public string? OperatingSystemName { get; set; }

	public static V3EnvironmentResource Create(TimelineEnvironment timelineEnvironment)
	{
		return new V3EnvironmentResource
		{
			EnvironmentId = timelineEnvironment.Environment.EnvironmentId,
			DeviceDisplayName = timelineEnvironment.DeviceDisplayName,
			DeviceSystemName = timelineEnvironment.Environment.DeviceSystemName,
			OperatingSystemName = timelineEnvironment.Environment.OperatingSystemName
		};
	}
}

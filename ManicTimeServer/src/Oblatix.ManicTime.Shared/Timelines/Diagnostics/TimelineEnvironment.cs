using Oblatix.ManicTime.Shared.SystemInformation;

namespace Oblatix.ManicTime.Shared.Timelines.Diagnostics;

/// <summary>The environment (computer) timelines come from, as its client last told it.</summary>
public record TimelineEnvironment(SystemEnvironment Environment)
{
	/// <summary>The name the environment is shown with: its device name, else its id.</summary>
	public string DeviceDisplayName => Environment.DeviceSystemName ?? Environment.EnvironmentId;
}

using Oblatix.ManicTime.Shared.DeviceInformation;

namespace Oblatix.ManicTime.Shared.SystemInformation;

/// <summary>The device a client runs on, as it tells it: its environment id, device name and operating system.</summary>
public record SystemEnvironment(string EnvironmentId, string? DeviceSystemName, string? OperatingSystemName)
{
	/// <summary>The environment of this server itself: its device (the "environment" settings) and the operating system it runs on.</summary>
	public static SystemEnvironment CreateCurrent(SystemInfo systemInfo, DeviceInfo device)
	{
		// The operating system is the runtime's description of the host it runs on, not a value
		// from the settings.
		return new SystemEnvironment(device.EnvironmentId, device.DeviceName, System.Runtime.InteropServices.RuntimeInformation.OSDescription);
	}
}

namespace Oblatix.ManicTime.Shared.SystemInformation;

/// <summary>The device a client runs on, as it tells it: its environment id, device name and operating system.</summary>
public record SystemEnvironment(string EnvironmentId, string? DeviceSystemName, string? OperatingSystemName);

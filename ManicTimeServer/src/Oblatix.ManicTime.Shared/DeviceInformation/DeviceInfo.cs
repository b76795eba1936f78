namespace Oblatix.ManicTime.Shared.DeviceInformation;

/// <summary>A device environment: its id and name (the server's own one comes from the "environment" settings).</summary>
public class DeviceInfo
{
	/// <summary>
	/// Stores both values as given, with no checks for null or empty.
	/// </summary>
	public DeviceInfo(string environmentId, string deviceName)
	{
		EnvironmentId = environmentId;
		DeviceName = deviceName;
	}

	public string EnvironmentId { get; }
	public string DeviceName { get; }
}

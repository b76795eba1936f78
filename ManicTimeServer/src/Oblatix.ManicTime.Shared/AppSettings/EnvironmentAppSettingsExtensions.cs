/*
 * Reads and writes the server's environment id and device name under "environment". GetEnvironment
 * builds a DeviceInfo from both, read from the same snapshot so the two values come from one
 * moment. The single getters return null when a key is unset, since they read a non-nullable
 * string without a fallback.
 */
using Oblatix.ManicTime.Shared.DeviceInformation;

namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>The "environment" settings: the server's own device environment (its server tags timeline lives there).</summary>
public static class EnvironmentAppSettingsExtensions
{
	private const string EnvironmentIdKey = "environment.environmentId";
	private const string DeviceNameKey = "environment.deviceName";

	public static DeviceInfo GetEnvironment(this IGlobalAppSettingsSnapshot snapshot) =>
		new(snapshot.GetEnvironmentEnvironmentId(), snapshot.GetEnvironmentDeviceName());

	public static string GetEnvironmentEnvironmentId(this IGlobalAppSettingsSnapshot snapshot) =>
		snapshot.Get<string>(EnvironmentIdKey);

	public static void SetEnvironmentEnvironmentId(this IGlobalAppSettingsUpdater updater, string value) =>
		updater.Update(EnvironmentIdKey, value);

	public static string GetEnvironmentDeviceName(this IGlobalAppSettingsSnapshot snapshot) =>
		snapshot.Get<string>(DeviceNameKey);

	public static void SetEnvironmentDeviceName(this IGlobalAppSettingsUpdater updater, string value) =>
		updater.Update(DeviceNameKey, value);
}

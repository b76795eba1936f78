/*
 * Reads and writes the default server role id as an int under one dotted key, through a snapshot
 * or an updater.
 */
namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>The "permissions" settings.</summary>
public static class PermissionsAppSettingsExtensions
{
	private const string DefaultServerRoleIdKey = "permissions.defaultServerRoleId";

	/// <summary>The server role a new user gets.</summary>
	public static int GetPermissionsDefaultServerRoleId(this IGlobalAppSettingsSnapshot snapshot) =>
		snapshot.Get<int>(DefaultServerRoleIdKey);

	public static void SetPermissionsDefaultServerRoleId(this IGlobalAppSettingsUpdater updater, int value) =>
		updater.Update(DefaultServerRoleIdKey, value);
}

namespace Oblatix.ManicTime.Shared.AppSettings;

public static class UsersAppSettingsExtensions
{
	/// <summary>The server role of users that are members of no role (permissions.defaultServerRoleId).</summary>
	public static int GetPermissionsDefaultServerRoleId(this IGlobalAppSettingsSnapshot settings)
	{
		return settings.Get<int>("permissions.defaultServerRoleId");
	}
}

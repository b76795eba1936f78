namespace Oblatix.ManicTime.Server.Security.ServerRoles;

/// <summary>The role a demo visitor asked for (the DemoUserRole request header; <see cref="Host.RequestStore.DemoUserRole"/>).</summary>
public static class DemoUserRoles
{
	/// <summary>
	/// A demo admin gets the Administrator role's id.
	/// </summary>
	public static int Admin => ServerRole.Administrator.ServerRoleId;
}

namespace Oblatix.ManicTime.Server.Security.ServerRoles;

/// <summary>Published by <see cref="ServerRoleDatabase"/> after the members of a server role changed.</summary>
public class ServerRoleMembersUpdated
{
}

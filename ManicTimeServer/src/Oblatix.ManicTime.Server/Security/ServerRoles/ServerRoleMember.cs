using LinqToDB.Mapping;

namespace Oblatix.ManicTime.Server.Security.ServerRoles;

/// <summary>A user (<see cref="MemberId"/>) holding a server role on a resource; a row of the ServerRoleMembers table.</summary>
[Table("ServerRoleMembers")]
public class ServerRoleMember
{
	/// <summary>
	/// The composite key means a member holds a given role on a given resource once.
	/// </summary>
	[PrimaryKey(0), Column("ResourceRoleKey"), NotNull]
	public string Key { get; set; } = "";

	[PrimaryKey(1), Column]
	public int MemberId { get; set; }

	/// <summary>
	/// Parsed from Key on every read; not stored.
	/// </summary>
	[NotColumn]
	public ResourceRoleKey ResourceRoleKey => ResourceRoleKey.Parse(Key);
}

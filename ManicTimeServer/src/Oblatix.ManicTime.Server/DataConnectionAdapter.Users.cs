/*
 * Exposes users, their server role memberships, teams, timelines and custom work time settings as
 * tables of this connection. It mixes entity types from the shared user and team models with the
 * server's own row classes.
 */
using LinqToDB;
using Oblatix.ManicTime.Server.Data.Dao;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server;

public partial class DataConnectionAdapter
{
	public ITable<ServerUser> Users => this.GetTable<ServerUser>();

	public ITable<ServerRoleMember> ServerRoleMembers => this.GetTable<ServerRoleMember>();

	public ITable<Team> Teams => this.GetTable<Team>();

	public ITable<TimelineDao> Timelines => this.GetTable<TimelineDao>();

	public ITable<CustomWorkTimeSettingsDao> CustomWorkTimeSettings => this.GetTable<CustomWorkTimeSettingsDao>();
}

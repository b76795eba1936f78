/*
 * Registers the user cache, user database and team database as single shared instances, and the
 * user service as one instance per lifetime scope.
 */
using Autofac;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Shared.Users.Caching;

namespace Oblatix.ManicTime.Server.Users;

public class UsersModule : Module
{
	protected override void Load(ContainerBuilder builder)
	{
		builder.RegisterType<UserCache>().SingleInstance();
		builder.RegisterType<UserDatabase>().As<IUserDatabase>().SingleInstance();
		builder.RegisterType<TeamDatabase>().SingleInstance();
		builder.RegisterType<UserService>().As<IUserService>().InstancePerLifetimeScope();
	}
}

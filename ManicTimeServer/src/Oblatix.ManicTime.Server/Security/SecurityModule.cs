/*
 * Registers the role, authorization and credential services with Autofac as container-wide
 * singletons, except IAuthorizer, which gets a new Authorizer in every lifetime scope.
 */
using Autofac;
using Oblatix.ManicTime.Server.Security.ServerRoles;

namespace Oblatix.ManicTime.Server.Security;

public class SecurityModule : Module
{
	protected override void Load(ContainerBuilder builder)
	{
		builder.RegisterType<ServerRoleDatabase>().SingleInstance();
		builder.RegisterType<AuthorizerCache>().SingleInstance();
		builder.RegisterType<Authorizer>().As<IAuthorizer>().InstancePerLifetimeScope();
		builder.RegisterType<PasswordHasher>().SingleInstance();
		builder.RegisterType<TokenGenerator>().SingleInstance();
		builder.RegisterType<ResourceService>().SingleInstance();
	}
}

/*
 * Registers UsersParsingService with Autofac, one shared instance per lifetime scope.
 */
using Autofac;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics;

public class UsersParsingModule : Module
{
	protected override void Load(ContainerBuilder builder)
	{
		builder.RegisterType<UsersParsingService>().InstancePerLifetimeScope();
	}
}

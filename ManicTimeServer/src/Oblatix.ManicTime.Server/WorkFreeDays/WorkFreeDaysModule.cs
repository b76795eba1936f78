/*
 * Registers the work-free days service and its API client with Autofac, one instance per lifetime
 * scope.
 */
using Autofac;

namespace Oblatix.ManicTime.Server.WorkFreeDays;

public class WorkFreeDaysModule : Module
{
	protected override void Load(ContainerBuilder builder)
	{
		builder.RegisterType<WorkFreeDaysService>().InstancePerLifetimeScope();
		builder.RegisterType<WorkFreeDaysHttpClient>().InstancePerLifetimeScope();
	}
}

/*
 * Registers the scoped task runner as one shared instance for the whole container.
 */
using Autofac;

namespace Oblatix.ManicTime.Server.Web.ScopedTasks;

public class ScopedTasksModule : Module
{
	protected override void Load(ContainerBuilder builder)
	{
		builder.RegisterType<ScopedTaskRunner>().As<IScopedTaskRunner>().SingleInstance();
	}
}

/*
 * Registers SharedReportsDatabase with Autofac as one instance for the container.
 */
using Autofac;

namespace Oblatix.ManicTime.Server.SharedReports;

public class SharedReportsModule : Module
{
	protected override void Load(ContainerBuilder builder)
	{
		builder.RegisterType<SharedReportsDatabase>().SingleInstance();
	}
}

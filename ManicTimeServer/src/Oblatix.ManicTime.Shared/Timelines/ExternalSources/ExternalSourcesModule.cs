/*
 * Registers TimelineSourceRegistry as one instance shared by the whole container.
 */
using Autofac;

namespace Oblatix.ManicTime.Shared.Timelines.ExternalSources;

public class ExternalSourcesModule : Module
{
	protected override void Load(ContainerBuilder builder)
	{
		builder.RegisterType<TimelineSourceRegistry>().SingleInstance();
	}
}

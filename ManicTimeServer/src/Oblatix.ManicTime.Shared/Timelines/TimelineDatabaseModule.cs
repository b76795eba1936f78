/*
 * Registers TimelineDatabase as the one shared ITimelineDatabase.
 */
using Autofac;

namespace Oblatix.ManicTime.Shared.Timelines;

public class TimelineDatabaseModule : Module
{
	protected override void Load(ContainerBuilder builder)
	{
		builder.RegisterType<TimelineDatabase>().As<ITimelineDatabase>().SingleInstance();
	}
}

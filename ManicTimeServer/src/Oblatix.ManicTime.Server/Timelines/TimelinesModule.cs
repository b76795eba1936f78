/*
 * Registers the timeline services with Autofac. TimelineService is registered as ITimelineService
 * and, with the environment database and the lock service, is a single instance shared by all
 * callers. The helpers and filter factories are built once per lifetime scope.
 */
using Autofac;
using Oblatix.ManicTime.Server.Controllers.WebSite.Shared;
using Oblatix.ManicTime.Server.Reporting.ReportQueries;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.Diagnostics;
using Oblatix.ManicTime.Shared.Timelines.Locking;

namespace Oblatix.ManicTime.Server.Timelines;

public class TimelinesModule : Module
{
	protected override void Load(ContainerBuilder builder)
	{
		builder.RegisterType<TimelineService>().As<ITimelineService>().SingleInstance();
		builder.RegisterType<TimelineEnvironmentDatabase>().SingleInstance();
		builder.RegisterType<TimelineLockService>().SingleInstance();
		// TimelineServiceHelper takes a RequestStore and is built once per scope instead of being
		// shared.
		builder.RegisterType<TimelineServiceHelper>().InstancePerLifetimeScope();
		builder.RegisterType<TimelineHandlerHelper>().InstancePerLifetimeScope();
		builder.RegisterType<TimelinesHandlerHelper>().InstancePerLifetimeScope();
		builder.RegisterType<TimelineFilterFactory>().InstancePerLifetimeScope();
		builder.RegisterType<ControllerTimelineFilterFactory>().InstancePerLifetimeScope();
	}
}

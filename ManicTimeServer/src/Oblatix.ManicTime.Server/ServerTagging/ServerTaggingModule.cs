/*
 * Registers the server tagging services with Autofac: the two timeline services shared
 * container-wide, approved tags once per lifetime scope.
 */
using Autofac;

namespace Oblatix.ManicTime.Server.ServerTagging;

public class ServerTaggingModule : Module
{
	protected override void Load(ContainerBuilder builder)
	{
		builder.RegisterType<ServerTagTimelineService>().SingleInstance();
		builder.RegisterType<ServerAutoTagTimelineService>().SingleInstance();
		builder.RegisterType<Validation.ApprovedTagsService>().InstancePerLifetimeScope();
	}
}

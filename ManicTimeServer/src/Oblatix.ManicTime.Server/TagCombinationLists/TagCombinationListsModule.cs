/*
 * Registers TagCombinationListService as one shared instance, and the API controller helper once
 * per lifetime scope, with Autofac.
 */
using Autofac;
using Oblatix.ManicTime.Server.Controllers.Api.V3;

namespace Oblatix.ManicTime.Server.TagCombinationLists;

public class TagCombinationListsModule : Module
{
	protected override void Load(ContainerBuilder builder)
	{
		builder.RegisterType<TagCombinationListService>().SingleInstance();
		builder.RegisterType<TagCombinationListControllerHelper>().InstancePerLifetimeScope();
	}
}

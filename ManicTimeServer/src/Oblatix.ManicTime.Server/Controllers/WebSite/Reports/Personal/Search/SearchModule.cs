/*
 * Registers SearchService with Autofac, so each lifetime scope resolves one shared instance.
 */
using Autofac;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Personal.Search;

public class SearchModule : Module
{
	protected override void Load(ContainerBuilder builder)
	{
		builder.RegisterType<SearchService>().InstancePerLifetimeScope();
	}
}

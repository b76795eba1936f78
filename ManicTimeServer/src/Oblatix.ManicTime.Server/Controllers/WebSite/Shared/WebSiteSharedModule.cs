/*
 * Registers three helpers with Autofac, each shared within one lifetime scope.
 */
using Autofac;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Shared;

/// <summary>The helpers the web UI's report controllers share.</summary>
public class WebSiteSharedModule : Module
{
	protected override void Load(ContainerBuilder builder)
	{
		builder.RegisterType<TimelinesViewHelper>().InstancePerLifetimeScope();
		builder.RegisterType<ErrorHelper>().InstancePerLifetimeScope();
		// This type comes from the personal day view namespace but is registered here with the
		// shared helpers.
		builder.RegisterType<Reports.Personal.DayView.TagEditingUserHelper>().InstancePerLifetimeScope();
	}
}

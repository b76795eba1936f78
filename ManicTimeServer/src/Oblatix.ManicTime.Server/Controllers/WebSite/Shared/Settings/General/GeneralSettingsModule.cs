/*
 * Registers the general settings controller service with Autofac, one instance per lifetime scope.
 */
using Autofac;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Shared.Settings.General;

public class GeneralSettingsModule : Module
{
	protected override void Load(ContainerBuilder builder)
	{
		builder.RegisterType<GeneralSettingsControllerService>().InstancePerLifetimeScope();
	}
}

/*
 * Registers tenant access, tenant scope creation and multitenancy settings, each as one shared
 * instance.
 */
using Autofac;

namespace Oblatix.ManicTime.Shared.Multitenancy;

public class MultitenancyModule : Module
{
	protected override void Load(ContainerBuilder builder)
	{
		builder.RegisterType<TenantAccessor>().SingleInstance();
		builder.RegisterType<TenantScopeFactory>().SingleInstance();
		builder.RegisterType<MultitenancySettings>().As<IMultitenancySettings>().SingleInstance();
	}
}

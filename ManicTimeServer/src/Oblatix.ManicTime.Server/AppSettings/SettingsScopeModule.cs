/*
 * Registers one shared accessor under both its own type, which the middleware asks for, and the
 * interface.
 */
using Autofac;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.AppSettings
{
	public class SettingsScopeModule : Module
	{
		protected override void Load(ContainerBuilder builder)
		{
			builder.RegisterType<ServerSettingsScopesAccessor>().AsSelf().As<ISettingsScopesAccessor>().SingleInstance();
		}
	}
}

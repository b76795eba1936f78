/*
 * Registers a settings snapshot taken anew on each resolution, and hands the settings scopes
 * accessor to the global settings once the container exists. Also registers the startup services
 * and their controller as single instances.
 */
using Autofac;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.StartupServices;

namespace Oblatix.ManicTime.Shared;

/// <summary>Settings snapshots for the current scopes, and every <see cref="IStartupService"/> of the program in type order.</summary>
public class SharedModule : Module
{
	protected override void Load(ContainerBuilder builder)
	{
		builder.Register(a => a.Resolve<GlobalAppSettings>().GetSnapshot())
			.As<IGlobalAppSettingsSnapshot>()
			.InstancePerDependency();

		builder.RegisterBuildCallback(a =>
		{
			var appSettings = a.Resolve<GlobalAppSettings>();
			// Only set when some module registers an accessor; otherwise the settings keep the
			// accessor they already had.
			if (a.TryResolve(out ISettingsScopesAccessor? scopesAccessor))
			{
				appSettings.ScopesAccessor = scopesAccessor;
			}
		});

		// Every concrete startup service of this assembly except security services; the controller
		// receives them as one enumerable.
		builder.RegisterAssemblyTypes(ThisAssembly)
			.AssignableTo<IStartupService>()
			.Where(a => !a.IsAbstract && !a.IsAssignableTo<Server.Security.ISecurityService>())
			.As<IStartupService>()
			.SingleInstance();

		builder.RegisterType<StartupServiceController>().SingleInstance();
	}
}

/*
 * Picks the one startup security service at resolve time, from the operating system and the
 * authentication setting.
 */
using Autofac;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.StartupServices;

namespace Oblatix.ManicTime.Server.Security;

/// <summary>The <see cref="ISecurityService"/> of the authentication type: Windows (on Windows only) or ManicTime.</summary>
public class SecurityServiceModule : Module
{
	protected override void Load(ContainerBuilder builder)
	{
		builder.RegisterType<ManicTimeSecurity>().SingleInstance();
		if (OperatingSystem.IsWindows())
		{
			builder.RegisterType<WindowsSecurity>().SingleInstance();
		}

		// Windows authentication applies only on Windows with the setting equal to "Windows"; on
		// Linux with "Windows" set, for example, ManicTimeSecurity is used. The result is exposed
		// as IStartupService only.
		builder.Register<ISecurityService>(a => OperatingSystem.IsWindows() && a.Resolve<GlobalAppSettings>().GetSnapshot().AuthenticationType() == "Windows"
				? a.Resolve<WindowsSecurity>()
				: a.Resolve<ManicTimeSecurity>())
			.As<IStartupService>()
			.SingleInstance();
	}
}

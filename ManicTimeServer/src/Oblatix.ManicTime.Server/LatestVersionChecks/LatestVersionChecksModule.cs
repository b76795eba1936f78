/*
 * Registers the latest version checker as one instance for the whole container.
 */
using Autofac;

namespace Oblatix.ManicTime.Server.LatestVersionChecks;

public class LatestVersionChecksModule : Module
{
	protected override void Load(ContainerBuilder builder)
	{
		builder.RegisterType<LatestVersionChecker>().SingleInstance();
	}
}

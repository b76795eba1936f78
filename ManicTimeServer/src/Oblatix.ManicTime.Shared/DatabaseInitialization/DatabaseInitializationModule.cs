/*
 * Registers DatabaseUpgrades as one shared Autofac instance, so Get sees what every UpgradeAsync
 * call recorded.
 */
using Autofac;

namespace Oblatix.ManicTime.Shared.DatabaseInitialization;

public class DatabaseInitializationModule : Module
{
	protected override void Load(ContainerBuilder builder)
	{
		builder.RegisterType<DatabaseUpgrades>().AsSelf().SingleInstance();
	}
}

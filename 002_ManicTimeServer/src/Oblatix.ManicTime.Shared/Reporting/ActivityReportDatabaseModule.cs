using Autofac;

namespace Oblatix.ManicTime.Shared.Reporting;

public class ActivityReportDatabaseModule : Module
{
	protected override void Load(ContainerBuilder builder)
	{
		builder.RegisterType<ActivityReportDatabase>().As<IActivityReportDatabase>().SingleInstance();
	}
}

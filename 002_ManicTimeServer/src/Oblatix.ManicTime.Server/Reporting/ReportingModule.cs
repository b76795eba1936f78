using Autofac;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport.ActivityReader;

namespace Oblatix.ManicTime.Server.Reporting;

public class ReportingModule : Module
{
	protected override void Load(ContainerBuilder builder)
	{
		builder.RegisterType<ActivityReportDatabase>().As<IActivityReportDatabase>().SingleInstance();
		builder.RegisterType<ActivityReader>().As<IActivityReader>().SingleInstance();
	}
}

using Autofac;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Leave;

/// <summary>
/// The report service the leave and calendar controllers take. ReportsAnalyticsModule registers it as well but does not
/// build yet: drop this module then.
/// </summary>
public class LeaveReportDependenciesModule : Module
{
	protected override void Load(ContainerBuilder builder)
	{
		builder.RegisterType<RangeServiceProvider>().SingleInstance();
	}
}

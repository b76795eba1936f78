/*
 * Registers the reporting diagnostics, the report restart controller and the diagnostics report
 * generator with Autofac, each as one shared instance per container.
 */
using Autofac;
using Oblatix.ManicTime.Shared.Diagnostics;

namespace Oblatix.ManicTime.Shared.Reporting.Diagnostics;

public class ReportingDiagnosticsModule : Module
{
	protected override void Load(ContainerBuilder builder)
	{
		builder.RegisterType<ReportingDiagnostics>().SingleInstance();
		builder.RegisterType<ReportUpdateController>().SingleInstance();
		builder.RegisterType<DiagnosticsReportGenerator>().SingleInstance();
	}
}

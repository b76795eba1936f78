/*
 * Registers ErrorReportService as one shared instance for IErrorReportService.
 */
using Autofac;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.ErrorReports
{
    public class ErrorReportsModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<ErrorReportService>().As<IErrorReportService>().SingleInstance();
        }
    }
}

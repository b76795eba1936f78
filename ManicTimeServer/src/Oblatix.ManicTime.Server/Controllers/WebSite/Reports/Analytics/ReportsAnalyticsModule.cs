/*
 * Registers the analytics report services with Autofac. Types marked InstancePerLifetimeScope get
 * one instance per lifetime scope, while the activity reader, the grammar wrapper and the range
 * service provider are each shared as a single instance for the whole container.
 */
using Autofac;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Dashboard;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.TimeSheet;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Usage;
using Oblatix.ManicTime.Shared.ManicTimeGrammar;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics
{
    public class ReportsAnalyticsModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<AnalyticsService>().InstancePerLifetimeScope();
            builder.RegisterType<CategoriesReportService>().InstancePerLifetimeScope();
            builder.RegisterType<TimeSheetActivityReader>().SingleInstance();
            builder.RegisterType<MTGrammarWrapper>().SingleInstance();
            // The single shared provider still builds a fresh RangeService on each CreateAsync
            // call.
            builder.RegisterType<RangeServiceProvider>().SingleInstance();
            builder.RegisterType<UsersParsingService>().InstancePerLifetimeScope();
            builder.RegisterType<TopGroupsReportService>().InstancePerLifetimeScope();
            builder.RegisterType<ActiveDaysReport>().InstancePerLifetimeScope();
        }
    }
}

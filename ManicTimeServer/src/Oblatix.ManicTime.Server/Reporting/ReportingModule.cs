/*
 * Registers the reporting services with Autofac. Most are single instances shared for the
 * container's life, and IActivityReportDatabase and IActivityReader resolve to their
 * implementations. The other services resolve by their own type.
 */
using Autofac;
using Oblatix.ManicTime.Server.Reporting.ReportQueries.GroupWork;
using Oblatix.ManicTime.Server.Reporting.ReportQueries.Work;
using Oblatix.ManicTime.Shared.Reporting;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;
using Oblatix.ManicTime.Shared.Reporting.CommonQueries;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries.FirstLastActiveTime;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries.LastActiveTime;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries.RecentTags;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries.Tags;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries.UntaggedTime;
using Oblatix.ManicTime.Shared.Tagging;
using Oblatix.ManicTime.Shared.TimelineEntities;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport.ActivityReader;

namespace Oblatix.ManicTime.Server.Reporting;

public class ReportingModule : Module
{
	protected override void Load(ContainerBuilder builder)
	{
		builder.RegisterType<ActivityReportDatabase>().As<IActivityReportDatabase>().SingleInstance();
		builder.RegisterType<ActivityReader>().As<IActivityReader>().SingleInstance();
		builder.RegisterType<ReportService>().SingleInstance();
		builder.RegisterType<ActivityService>().SingleInstance();
		builder.RegisterType<TagService>().SingleInstance();
		builder.RegisterType<UntaggedTimeReports>().SingleInstance();
		builder.RegisterType<RecentTagsReport>().SingleInstance();
		builder.RegisterType<TagReports>().SingleInstance();
		builder.RegisterType<LastActiveTimeReport>().SingleInstance();
		builder.RegisterType<FirstLastActiveTimeReport>().SingleInstance();
		// These three are created once per lifetime scope. DayWorkSummaryReader takes a
		// WorkSettingsParametersReader in its constructor, so registering it as a single instance
		// would keep one reader for the container's whole life.
		builder.RegisterType<WorkSettingsParametersReader>().InstancePerLifetimeScope();
		builder.RegisterType<DayWorkSummaryReader>().InstancePerLifetimeScope();
		builder.RegisterType<GroupDayWorkSummaryReport>().InstancePerLifetimeScope();
		builder.RegisterType<CommonReportingQueries>().SingleInstance();
	}
}

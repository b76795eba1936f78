/*
 * Registers TimesheetDatabase as the one shared ITimesheetDatabase.
 */
using Autofac;

namespace Oblatix.ManicTime.Shared.Timesheets;

public class TimesheetsModule : Module
{
	protected override void Load(ContainerBuilder builder)
	{
		builder.RegisterType<TimesheetDatabase>().As<ITimesheetDatabase>().SingleInstance();
	}
}

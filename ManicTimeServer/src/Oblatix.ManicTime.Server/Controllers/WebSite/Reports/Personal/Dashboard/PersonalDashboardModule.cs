/*
 * Registers the dashboard controller service with Autofac as a single instance, so all requests
 * share one service object.
 */
using Autofac;
using Oblatix.ManicTime.Server.Controllers.WebSite.Personal.Dashboard;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Personal.Dashboard;

public class PersonalDashboardModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<PersonalDashboardControllerService>().SingleInstance();
    }
}

using Autofac;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Personal.Dashboard;

public class PersonalDashboardModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<PersonalDashboardControllerService>().SingleInstance();
    }
}

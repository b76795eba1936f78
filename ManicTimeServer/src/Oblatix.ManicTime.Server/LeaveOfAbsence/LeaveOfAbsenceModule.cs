/*
 * Registers the leave and leave-type stores as container-wide singletons, exposed both as
 * themselves and as IDocumentDatabase, and the leave services once per lifetime scope.
 */
using Autofac;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Leave;
using Oblatix.ManicTime.Shared.DocumentDb;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence;

public class LeaveOfAbsenceModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        // Both services of this registration resolve to the same single instance.
        builder.RegisterType<LeaveDatabase>()
            .As<IDocumentDatabase>()
            .AsSelf()
            .SingleInstance();
        builder.RegisterType<LeaveService>().InstancePerLifetimeScope();

        builder.RegisterType<LeaveTypeDatabase>()
            .As<IDocumentDatabase>()
            .AsSelf()
            .SingleInstance();

        builder.RegisterType<LeaveControllerService>().InstancePerLifetimeScope();
    }
}

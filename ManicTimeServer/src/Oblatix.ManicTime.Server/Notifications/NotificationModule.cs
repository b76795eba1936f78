/*
 * Registers the notification database in Autofac as one shared instance, also exposed as
 * IDocumentDatabase, and the notification service once per lifetime scope.
 */
using Autofac;
using Oblatix.ManicTime.Shared.DocumentDb;

namespace Oblatix.ManicTime.Server.Notifications;

public class NotificationModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<NotificationDatabase>().AsSelf().As<IDocumentDatabase>().SingleInstance();
        builder.RegisterType<NotificationService>().InstancePerLifetimeScope();
    }
}

/*
 * Registers the Kubernetes database lock provider and its API client as singletons, but only when
 * the process runs inside a Kubernetes cluster. Outside a cluster this module registers nothing,
 * so any IDatabaseLockProvider must come from other registrations.
 */
using System.Runtime.ConstrainedExecution;
using Autofac;
using Oblatix.ManicTime.Shared.DatabaseInitialization.Locking;
using Oblatix.ManicTime.Shared.Logging;
using k8s;

namespace Oblatix.ManicTime.Server.Database.Locking
{
    public class DatabaseLockingModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            if (KubernetesClientConfiguration.IsInCluster())
            {
                builder.RegisterType<KubernetesApi>().As<IKubernetesApi>().SingleInstance();
                builder.RegisterType<KubernetesDatabaseLockProvider>().As<IDatabaseLockProvider>().SingleInstance();
                ApplicationLog.WriteInfo("Kubernetes database lock provider enabled.");
            }
        }
    }
}

/*
 * Wraps the Kubernetes client to list pods across all namespaces, optionally narrowed to one pod
 * name. The client is built lazily on first use, from in-cluster configuration inside a cluster
 * and from the local kubeconfig file otherwise.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using k8s;
using k8s.Models;

namespace Oblatix.ManicTime.Server.Database.Locking
{
    public class KubernetesApi : IKubernetesApi
    {
        private readonly Lazy<IKubernetes> _lazyKubernetes = new Lazy<IKubernetes>(Create);

        private IKubernetes Kubernetes => _lazyKubernetes.Value;

        public async Task<V1PodList> ListPodsAsync(string name, CancellationToken cancellationToken = default)
        {
            // A null name sends no field selector, so pods in every namespace are returned; for
            // the name web-1 the selector is metadata.name=web-1.
            var nameIncludeFieldSelector = name == null ? null : $"metadata.name={name}";
            var list = await Kubernetes.CoreV1.ListPodForAllNamespacesWithHttpMessagesAsync(fieldSelector: nameIncludeFieldSelector, cancellationToken: cancellationToken)
                .ConfigureAwait(false);
            return list.Body;
        }

        private static IKubernetes Create()
        {
            return new Kubernetes(KubernetesClientConfiguration.IsInCluster()
                ? KubernetesClientConfiguration.InClusterConfig()
                : KubernetesClientConfiguration.BuildConfigFromConfigFile());
        }
    }
}

using k8s.Models;

namespace Oblatix.ManicTime.Server.Database.Locking;

/// <summary>
/// Lists pods through the Kubernetes API, behind an interface.
/// </summary>
public interface IKubernetesApi
{
	/// <summary>The pods of the cluster named <paramref name="name"/> (all pods when null).</summary>
	Task<V1PodList> ListPodsAsync(string name, CancellationToken cancellationToken = default);
}

/*
 * Carries a pod name for Kubernetes database lock data.
 */
namespace Oblatix.ManicTime.Server.Database.Locking
{
    public class KubernetesDatabaseLockDto
    {
        public string PodName { get; set; }
    }
}

/*
 * Implements a database lock whose value is a JSON object holding the creating machine's name,
 * which is used as the pod name. CreateLock writes that value. IsLockOwnedByMe compares the stored
 * name with this machine's name, ignoring case. IsLockOwnerAliveAsync asks the Kubernetes API for
 * pods with the stored name to decide whether the owner still runs.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.DatabaseInitialization.Locking;
using Oblatix.ManicTime.Shared.Json;
using k8s.Models;
using Newtonsoft.Json;

namespace Oblatix.ManicTime.Server.Database.Locking
{
	public class KubernetesDatabaseLockProvider : IDatabaseLockProvider
	{
		private readonly IKubernetesApi _kubernetesApi;

		public bool IsLockOwnedByMe(string value)
		{
			// A null value means no lock exists, so it cannot be owned.
			return value != null && LockBelongsToPod(CreateDto(value), Environment.MachineName);
		}

		public KubernetesDatabaseLockProvider(IKubernetesApi kubernetesApi)
		{
			_kubernetesApi = kubernetesApi;
		}

		public async Task<bool> IsLockOwnerAliveAsync(string value, CancellationToken cancellationToken = default)
		{
			if (value == null)
			{
				return false;
			}

			var dto = CreateDto(value);
			var podList = await _kubernetesApi.ListPodsAsync(dto.PodName, cancellationToken).ConfigureAwait(false);

			// The owner counts as alive if any listed pod is in a phase other than Succeeded or
			// Failed. A Running pod gives true; an empty list gives false.
			return podList.Items.Any(a => !a.Status.Phase.IsAnyOf("Succeeded", "Failed"));
		}

		public string CreateLock()
		{
			var dbLock = new KubernetesDatabaseLockDto { PodName = Environment.MachineName };
			return JsonConvert.SerializeObject(dbLock, JsonSettings.Default);
		}

		private bool LockBelongsToPod(KubernetesDatabaseLockDto lockDto, string podName)
		{
			return lockDto.PodName.Equals(podName, StringComparison.OrdinalIgnoreCase);
		}
		
		private KubernetesDatabaseLockDto CreateDto(string value)
		{
			return JsonConvert.DeserializeObject<KubernetesDatabaseLockDto>(value);
		}
	}
}

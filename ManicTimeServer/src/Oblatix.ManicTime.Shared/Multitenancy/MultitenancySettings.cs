/*
 * Answers IMultitenancySettings.Enabled by reading multitenancy.enabled from a global-scope
 * settings snapshot taken on every access.
 */
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Shared.Multitenancy;

public class MultitenancySettings : IMultitenancySettings
{
	private readonly GlobalAppSettings _globalAppSettings;

	public MultitenancySettings(GlobalAppSettings globalAppSettings)
	{
		_globalAppSettings = globalAppSettings;
	}

	public bool Enabled => _globalAppSettings.GetSnapshotForGlobalScope().Get<bool>("multitenancy.enabled");
}

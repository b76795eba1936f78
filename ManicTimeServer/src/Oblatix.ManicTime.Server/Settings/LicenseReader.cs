using Oblatix.ManicTime.Server.ClientSettings;
using Oblatix.ManicTime.Server.Licensing;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Licensing.Internal;

namespace Oblatix.ManicTime.Server.Settings;

/// <summary>
/// Reads the server licence from the global client settings (<see cref="SettingPaths.Licensing"/>): "trial", or a licence
/// key as <see cref="LicenseKey"/> keeps it (licensee name and key), which is verified on every read through <see cref="LicenseCache"/>.
/// </summary>
public class LicenseReader : ILicenseReader
{
	/// <summary>The licence value of a trial, as the deployment file for clients has it too.</summary>
	internal const string TrialLicense = "trial";

	private readonly GlobalAppSettings _globalAppSettings;
	private readonly LicenseCache _cache;

	public LicenseReader(GlobalAppSettings globalAppSettings, LicenseCache cache)
	{
		_globalAppSettings = globalAppSettings;
		_cache = cache;
	}

	public ServerLicense? GetLicense()
	{
		var value = _globalAppSettings.GetSnapshotForGlobalScope().GetClientSettings()?.DeserializeGlobal().Licensing?.License;

		// A trial has no user limit and no upgrade date, and it is never expired here.
		if (value == TrialLicense)
			return new ServerLicense(PersistedLicense.Trial, new LicenseKeyInfo(null, null, false));

		// A value without ':' is taken as no key and is not parsed.
		if (value is null || !value.Contains(':'))
			return null;

		var licenseKey = LicenseKey.Parse(value);

		// A null parse result, or any type other than a user account, gives no licence.
		if (licenseKey is not { Type: LicenseKeyType.UserAccount })
			return null;

		// The cache gives the verified key info; null means the key was not verified.
		var license = _cache.FindLicense(licenseKey.UserName, licenseKey.Password);

		return license is null ? null : new ServerLicense(PersistedLicense.FullLicense(licenseKey.UserName, licenseKey.Password), license);
	}
}

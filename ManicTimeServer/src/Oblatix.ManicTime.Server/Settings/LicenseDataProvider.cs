namespace Oblatix.ManicTime.Server.Settings;

/// <summary>
/// Verifies licence keys. A key can only be verified with the maker's key parameters (the public part of what signs its
/// keys); the program keeps nothing of them but remnants of the key format (<c>Infralution.TextEncoding</c>, <c>KeyLicense</c>)
/// and asks no licence service. So no key can be verified here, and every key is refused.
/// </summary>
public class LicenseDataProvider : ILicenseDataProvider
{
	/// <summary>
	/// Null whatever the name and key, including null ones.
	/// </summary>
	public LicenseKeyInfo? GetLicenseKeyInfo(string? licenseName, string? licenseKey)
	{
		return null;
	}
}

namespace Oblatix.ManicTime.Server.Settings;

/// <summary>
/// LicenseDataProvider implements this and returns null for every key.
/// </summary>
public interface ILicenseDataProvider
{
	/// <summary>What the licence key grants to the licensee name; null when the key cannot be verified.</summary>
	LicenseKeyInfo? GetLicenseKeyInfo(string? licenseName, string? licenseKey);
}

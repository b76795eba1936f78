namespace Oblatix.ManicTime.Server.Settings;

/// <summary>The server licence as the administrator enters it: a trial, or a licensee name with a licence key (not yet verified).</summary>
public record PersistedLicense(PersistedLicenseType Type, string? LicenseeName, string? LicenseKey)
{
	public static readonly PersistedLicense Trial = new(PersistedLicenseType.Trial, null, null);

	/// <summary>
	/// Name and key are trimmed so surrounding whitespace is not stored; null stays null.
	/// </summary>
	public static PersistedLicense FullLicense(string? licenseeName, string? licenseKey) =>
		new(PersistedLicenseType.Full, licenseeName?.Trim(), licenseKey?.Trim());
}

using Oblatix.ManicTime.Server.Settings;

namespace Oblatix.ManicTime.Server.Licensing;

/// <summary>
/// The licences of licence accounts (user name and password, <c>LicenseKey</c>), as <see cref="ILicenseDataProvider"/> verifies them.
/// Nothing is kept between calls, so a key that expires is refused from then on.
/// </summary>
public class LicenseCache
{
	private readonly ILicenseDataProvider _licenseDataProvider;

	public LicenseCache(ILicenseDataProvider licenseDataProvider)
	{
		_licenseDataProvider = licenseDataProvider;
	}

	/// <summary>The licence in force for the account; null when its key is not verified or has expired.</summary>
	public LicenseKeyInfo? FindLicense(string? userName, string? password)
	{
		// A missing or empty user name or password returns null without asking the provider.
		if (string.IsNullOrEmpty(userName) || string.IsNullOrEmpty(password))
			return null;

		var license = _licenseDataProvider.GetLicenseKeyInfo(userName, password);
		// Only a licence that is found and not expired is returned.
		return license is { IsExpired: false } ? license : null;
	}
}

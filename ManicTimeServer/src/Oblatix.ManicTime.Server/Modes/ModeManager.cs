using Oblatix.ManicTime.Server.Settings;

namespace Oblatix.ManicTime.Server.Modes;

public class ModeManager
{
	private ILicenseReader? _licenseReader;

	/// <summary>The mode of the licence the server holds now, read and verified on every call; no licence until the container is built.</summary>
	public Mode Mode => _licenseReader?.GetLicense() is { } license ? new Mode(license) : Mode.NoLicense;

	/// <summary>
	/// Until this runs, Mode always reports no licence, however the licence file stands.
	/// </summary>
	internal void Initialize(ILicenseReader licenseReader)
	{
		_licenseReader = licenseReader;
	}
}

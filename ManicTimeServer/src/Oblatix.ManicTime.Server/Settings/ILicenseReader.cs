namespace Oblatix.ManicTime.Server.Settings;

/// <summary>
/// LicenseReader reads the licence from settings again on every call.
/// </summary>
public interface ILicenseReader
{
	/// <summary>The licence the server holds, verified; null when it holds none or its key is not verified or has expired.</summary>
	ServerLicense? GetLicense();
}

namespace Oblatix.ManicTime.Server.Settings;

/// <summary>
/// In LicenseWriter, full licences go through key checking, while trials are written directly.
/// </summary>
public interface ILicenseWriter
{
	/// <summary>Keeps <paramref name="license"/> as the server licence; a licence key is verified first and refused when it is not.</summary>
	Task SetLicenseAsync(PersistedLicense license, CancellationToken cancellationToken);
}

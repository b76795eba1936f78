namespace Oblatix.ManicTime.Server.Settings;

/// <summary>The licence the server holds: what was entered (<see cref="LicenseInfo"/>) and what its verified key grants (<see cref="LicenseVersionInfo"/>).</summary>
public record ServerLicense(PersistedLicense LicenseInfo, LicenseKeyInfo LicenseVersionInfo)
{
	/// <summary>How many users (not archived) the licence allows: the key's quantity; a trial names none.</summary>
	public int? MaximumNumberOfUsers => LicenseVersionInfo.Quantity;
}

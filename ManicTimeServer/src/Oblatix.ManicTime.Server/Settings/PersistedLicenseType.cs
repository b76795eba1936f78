namespace Oblatix.ManicTime.Server.Settings;

/// <summary>What the server licence the administrator chose is: a trial, or a licence name with its key.</summary>
public enum PersistedLicenseType
{
	/// <summary>
	/// Trial is the zero value, so a default PersistedLicenseType is a trial.
	/// </summary>
	Trial,
	Full
}

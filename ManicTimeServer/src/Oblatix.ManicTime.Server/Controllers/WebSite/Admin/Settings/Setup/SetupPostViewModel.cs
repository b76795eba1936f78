namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Setup;

/// <summary>The setup page form: the tracker's data folder ("custom": <see cref="DataFolder"/>), the server it publishes to and the account it logs on with.</summary>
public class SetupPostViewModel
{
	/// <summary>
	/// Only "custom" makes DataFolder count; any other value leaves the data folder out.
	/// </summary>
	public string? DataFolderOption { get; set; }

	public string? DataFolder { get; set; }

	public string? ServerUrl { get; set; }

	/// <summary>
	/// Trimmed before use; a blank value means no account is written.
	/// </summary>
	public string? ClientUsername { get; set; }

	public string? ClientPassword { get; set; }

	/// <summary>Take <see cref="ClientPassword"/>; otherwise the password of the stored deployment file is kept.</summary>
	public bool UpdateClientPassword { get; set; }
}

namespace Oblatix.ManicTime.Server.ClientSettings.Dto;

/// <summary>The "database" section of client settings.</summary>
public class ClientSettingsDatabaseDto
{
	/// <summary>
	/// Cleared by EnsureApplicable when passwords are hidden.
	/// </summary>
	public string? ForcedPassword { get; set; }
}

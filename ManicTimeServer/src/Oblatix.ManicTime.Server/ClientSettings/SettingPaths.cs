namespace Oblatix.ManicTime.Server.ClientSettings;

/// <summary>Keys (dotted paths) in the client settings JSON (<see cref="Dto.ClientSettingsDto"/>).</summary>
public static class SettingPaths
{
	/// <summary><see cref="Dto.ClientSettingsDto.Licensing"/>: the licence clients and the server hold.</summary>
	public const string Licensing = "licensing";
}

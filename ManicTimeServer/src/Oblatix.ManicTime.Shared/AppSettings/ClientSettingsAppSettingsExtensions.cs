namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>The "clientSettings" setting: what the server hands to desktop clients.</summary>
public static class ClientSettingsAppSettingsExtensions
{
	private const string ClientSettingsKey = "clientSettings";

	/// <summary>The client settings; null when none are set (no defaults in the snapshot and none saved).</summary>
	public static Oblatix.ManicTime.Server.ClientSettings.ClientSettings GetClientSettings(this IGlobalAppSettingsSnapshot snapshot) =>
		snapshot.Get<Oblatix.ManicTime.Server.ClientSettings.ClientSettings>(ClientSettingsKey);

	/// <summary>
	/// Stored whole under "clientSettings". Reads merge it over the defaults and the settings file,
	/// object by object.
	/// </summary>
	public static void SetClientSettings(this IGlobalAppSettingsUpdater updater, Oblatix.ManicTime.Server.ClientSettings.ClientSettings value) =>
		updater.Update(ClientSettingsKey, value);
}

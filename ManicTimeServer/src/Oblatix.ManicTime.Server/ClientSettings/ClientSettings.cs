using Newtonsoft.Json;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Shared.Json;

namespace Oblatix.ManicTime.Server.ClientSettings;

/// <summary>
/// The settings the server hands to desktop clients ("clientSettings"): <see cref="Global"/> JSON for everyone, merged with
/// the JSON of the enabled profile that names the user (or of the enabled profile without users).
/// </summary>
public record ClientSettings(string Global, ClientSettingsProfile[] Profiles)
{
	/// <summary>
	/// A null Global and the JSON "null" both give an empty DTO, never null.
	/// </summary>
	public ClientSettingsDto DeserializeGlobal() =>
		JsonConvert.DeserializeObject<ClientSettingsDto>(Global ?? "{}", JsonSettings.Default) ?? new ClientSettingsDto();

	/// <summary>
	/// An unknown id, null Profiles or null Content all read as "{}". The first profile with the id
	/// wins.
	/// </summary>
	public ClientSettingsDto DeserializeProfile(string id) =>
		JsonConvert.DeserializeObject<ClientSettingsDto>(Profiles?.FirstOrDefault(a => a.Id == id)?.Content ?? "{}", JsonSettings.Default) ?? new ClientSettingsDto();
}

using Newtonsoft.Json;
using Oblatix.ManicTime.Server.ClientSettings;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Shared.Json;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.ClientSettings;

/// <summary>A client settings profile for the admin page: whom it applies to and the settings it sets (passwords left out).</summary>
public class ClientSettingsGetViewModel
{
	public string Guid { get; set; } = null!;

	public string? Name { get; set; }

	public bool Enabled { get; set; }

	/// <summary>The profile applies to every user no other profile names.</summary>
	public bool AllUsers { get; set; }

	/// <summary>The usernames of the users the profile applies to (users since deleted are left out).</summary>
	public string[] Users { get; set; } = Array.Empty<string>();

	public ClientSettingsDto Settings { get; set; } = null!;

	public static ClientSettingsGetViewModel CreateFromResult(ClientSettingsProfile profile, Dictionary<int, ServerUser> usersByUserIds)
	{
		// Missing content reads as an empty object, and a JSON null falls back to a new DTO, so
		// Settings is never null.
		var settings = JsonConvert.DeserializeObject<ClientSettingsDto>(profile.Content ?? "{}", JsonSettings.Default) ?? new ClientSettingsDto();
		settings.EnsureApplicable(true);

		// Only null user ids mean all users; an empty array gives AllUsers false and no usernames.
		return new ClientSettingsGetViewModel
		{
			Guid = profile.Id,
			Name = profile.Name,
			Enabled = profile.Enabled,
			AllUsers = profile.UserIds == null,
			Users = profile.UserIds?
				.Select(a => usersByUserIds.GetValueOrDefault(a)?.Username)
				.OfType<string>()
				.ToArray() ?? Array.Empty<string>(),
			Settings = settings,
		};
	}
}

namespace Oblatix.ManicTime.Server.ClientSettings.Dto;

/// <summary>The "server" section of client settings: how the client publishes to this server.</summary>
public class ClientSettingsServerDto
{
	public string? Url { get; set; }

	public string? Username { get; set; }

	public string? Password { get; set; }

	/// <summary>
	/// Cleared together with Password when passwords are hidden.
	/// </summary>
	public string? AccessToken { get; set; }

	public ClientSettingsServerTimelineDto[]? Timelines { get; set; }

	/// <summary>"allow": the user may change which timelines are published.</summary>
	public string? _overrideTimelines { get; set; }

	public bool? PublishScreenshots { get; set; }

	/// <summary>"allow": the user may change whether screenshots are published.</summary>
	public string? _overridePublishScreenshots { get; set; }

	/// <summary>
	/// Not nullable, so it is always sent and keeps the section from ever being dropped.
	/// </summary>
	public bool BlurScreenshots { get; set; }

	public int? SyncInterval { get; set; }

	public bool? AllowSyncPause { get; set; }
}

using Oblatix.ManicTime.Shared.UserSettings.Dto;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.SetupObsolete.DeploymentFile;

/// <summary>The server section of the legacy deployment file: where the client publishes, what, how often, and as whom.</summary>
public class SettingsServer
{
	public string? Url { get; set; }

	public SettingsServerTimelineDto[]? Timelines { get; set; }

	public bool? PublishScreenshots { get; set; }

	/// <summary>Minutes between publishes.</summary>
	public int? SyncInterval { get; set; }

	/// <summary>
	/// Set only when the page's tag option is not "skip", and null otherwise. ApprovedTagTypeMapper
	/// gives None for unknown text and for numbers such as "7", which TryParse alone would accept.
	/// </summary>
	public ApproveServerTagsType? ApproveTagsType { get; set; }

	public string? Username { get; set; }

	/// <summary>
	/// Cleared by Validate(true) before the file goes back to the setup page; kept otherwise.
	/// </summary>
	public string? Password { get; set; }

	/// <summary>The approved-tags mode of a setup page option ("none", "warn", "strict"); None for anything else.</summary>
	public static ApproveServerTagsType ApprovedTagTypeMapper(string? option) =>
		Enum.TryParse<ApproveServerTagsType>(option, true, out var type) && Enum.IsDefined(type) ? type : ApproveServerTagsType.None;

	/// <summary>The legacy settings file's form of <paramref name="server"/>; null for none.</summary>
	public static ManicTimeSettingsServer? CreateManicTimeSettingsServerFromJsonServer(SettingsServer? server)
	{
		if (server == null)
		{
			return null;
		}

		return new ManicTimeSettingsServer
		{
			Url = server.Url,
			Username = server.Username,
			Password = server.Password,
			Timelines = server.Timelines,
			PublishScreenshots = server.PublishScreenshots,
			ApproveTags = server.ApproveTagsType,
		};
	}
}

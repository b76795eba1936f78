namespace Oblatix.ManicTime.Shared.UserSettings.Dto.Common;

/// <summary>What the client tracks: only what a white list names, or all but what a black list names.</summary>
public class TrackingListsDto
{
	public bool IncludeChildProcesses { get; set; }

	/// <summary>
	/// Null means no list is given, which is not the same as an empty list.
	/// </summary>
	public string[]? ProcessWhitelist { get; set; }

	public string[]? ProcessBlacklist { get; set; }

	public string[]? WebsiteWhitelist { get; set; }

	public string[]? WebsiteBlacklist { get; set; }
}

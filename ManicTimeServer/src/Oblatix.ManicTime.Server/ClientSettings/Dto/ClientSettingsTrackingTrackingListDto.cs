namespace Oblatix.ManicTime.Server.ClientSettings.Dto;

/// <summary>What the client tracks ("tracking.trackingLists"): only what a white list names, or all but what a black list names.</summary>
public class ClientSettingsTrackingTrackingListDto
{
	/// <summary>
	/// The XML import fills only the process and website lists; the document and title lists stay
	/// null.
	/// </summary>
	public string[]? ProcessWhitelist { get; set; }

	public string[]? ProcessBlacklist { get; set; }

	public string[]? WebsiteWhitelist { get; set; }

	public string[]? WebsiteBlacklist { get; set; }

	public string[]? DocumentWhitelist { get; set; }

	public string[]? DocumentBlacklist { get; set; }

	public string[]? TitleWhitelist { get; set; }

	public string[]? TitleBlacklist { get; set; }
}

/*
 * Screenshot capture options. In EnsureApplicable a non-null whitelist or blacklist array keeps
 * this section even when empty, because arrays are never searched; a section whose every property
 * is null is dropped.
 */
namespace Oblatix.ManicTime.Server.ClientSettings.Dto;

/// <summary>How the client takes screenshots ("tracking.screenshots.settings").</summary>
public class ClientSettingsTrackingScreenshotsSettingsDto
{
	public string? TooltipDisplay { get; set; }

	public ClientSettingsScreenCaptureMode? CaptureMode { get; set; }

	public int? Interval { get; set; }

	public ClientSettingsScreenshotsImageFormat? Format { get; set; }

	public int? ResolutionScale { get; set; }

	public int? Quality { get; set; }

	public bool? DoNotObserveApplicationChange { get; set; }

	public string[]? ProcessWhitelist { get; set; }

	public string[]? ProcessBlacklist { get; set; }
}

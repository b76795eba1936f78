/*
 * One server entry of the legacy XML settings file, written as a Server element under
 * ManicTimeSettings.Servers. A null member is left out of the XML. The timeline and tag-approval
 * types come from the deployment-file code.
 */
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.SetupObsolete;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.SetupObsolete.DeploymentFile;

namespace Oblatix.ManicTime.Shared.UserSettings.Dto;

/// <summary>A server the client publishes to, in the legacy settings file.</summary>
public class ManicTimeSettingsServer
{
	public string? Url { get; set; }

	public string? Username { get; set; }

	public string? Password { get; set; }

	public SettingsServerTimelineDto[]? Timelines { get; set; }

	public bool? PublishScreenshots { get; set; }

	public ApproveServerTagsType? ApproveTags { get; set; }
}

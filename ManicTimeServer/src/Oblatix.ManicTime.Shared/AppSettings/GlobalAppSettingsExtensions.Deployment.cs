using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.SetupObsolete.DeploymentFile;

namespace Oblatix.ManicTime.Shared.AppSettings;

public static partial class GlobalAppSettingsExtensions
{
	/// <summary>
	/// Both forms below share this one key, so setting either replaces the other. Each getter reads
	/// whatever was last stored there as its own type.
	/// </summary>
	private const string DeploymentFileKey = "deployment.file";

	/// <summary>The client settings file made by the setup page (and by the migration of the legacy setup), null when none was made.</summary>
	public static ClientSettingsDto? GetDeploymentContent(this IGlobalAppSettingsSnapshot snapshot) =>
		snapshot.Get<ClientSettingsDto?>(DeploymentFileKey);

	public static void SetDeploymentContent(this IGlobalAppSettingsUpdater updater, ClientSettingsDto value) =>
		updater.Update(DeploymentFileKey, value);

	/// <summary>The same file in the form of the legacy setup page (ManicTimeSettings.xml), null when none was made.</summary>
	public static JsonDeploymentFile? GetDeploymentFile(this IGlobalAppSettingsSnapshot snapshot) =>
		snapshot.Get<JsonDeploymentFile?>(DeploymentFileKey);

	public static void SetDeploymentFile(this IGlobalAppSettingsUpdater updater, JsonDeploymentFile value) =>
		updater.Update(DeploymentFileKey, value);
}

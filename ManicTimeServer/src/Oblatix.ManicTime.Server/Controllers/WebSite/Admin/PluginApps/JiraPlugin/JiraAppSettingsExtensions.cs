/*
 * Typed accessors for the Jira plug-in's entries in the global app settings: reads go through a
 * snapshot, writes and the delete through an updater, which the caller commits, as
 * JiraAuthentication.SaveAsync does.
 */
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.PluginApps.JiraPlugin.Models;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.PluginApps.JiraPlugin;

/// <summary>The "jira" settings of the Jira plug-in.</summary>
public static class JiraAppSettingsExtensions
{
	/// <summary>
	/// The prefix of both keys below; DeleteJira deletes by this key alone.
	/// </summary>
	private const string JiraKey = "jira";
	private const string SettingsKey = "jira.settings";
	/// <summary>
	/// JiraAuthentication.SaveAsync reads this key by the literal "jira.credentials", so a rename
	/// must change it there too.
	/// </summary>
	private const string CredentialsKey = "jira.credentials";

	public static JiraSettingsDto? GetJiraSettings(this IGlobalAppSettingsSnapshot snapshot) =>
		snapshot.Get<JiraSettingsDto?>(SettingsKey);

	public static void SetJiraSettings(this IGlobalAppSettingsUpdater updater, JiraSettingsDto value) =>
		updater.Update(SettingsKey, value);

	public static JiraCredentials? GetJiraCredentials(this IGlobalAppSettingsSnapshot snapshot) =>
		snapshot.Get<JiraCredentials?>(CredentialsKey);

	public static void SetJiraCredentials(this IGlobalAppSettingsUpdater updater, JiraCredentials value) =>
		updater.Update(CredentialsKey, value);

	/// <summary>Removes the Jira settings and credentials.</summary>
	public static void DeleteJira(this IGlobalAppSettingsUpdater updater) =>
		updater.Delete(JiraKey);
}

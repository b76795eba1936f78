namespace Oblatix.ManicTime.Server.Plugins.Connections;

/// <summary>
/// The URLs of one plug-in connection (<see cref="PluginName"/>): its API actions under <c>/ui-api/plugins/{plugin}/</c>,
/// the OAuth redirect URI among them, and the web page listing the connections.
/// </summary>
public class ConnectionUrls
{
	/// <summary>The web page of the plug-in connections.</summary>
	public static readonly string ConnectionsConfiguration = "~/private/administration/myPlugins";

	/// <summary>
	/// The name goes into URL paths as given: for plug-in "x", RedirectUriEndpoint() is
	/// "/ui-api/plugins/x/callback".
	/// </summary>
	public ConnectionUrls(string pluginName)
	{
		PluginName = pluginName;
	}

	public string PluginName { get; }

	/// <summary>The path of an API action of the plug-in, from the server's root.</summary>
	public string ApiAction(string action) => $"/ui-api/plugins/{PluginName}/{action}";

	/// <summary>Where the identity provider sends the browser back with the authorization code.</summary>
	public string RedirectUriEndpoint() => ApiAction("callback");

	/// <summary>The API action that saves a changed configuration after the user agreed to lose the users' data.</summary>
	public string EditConfiguration() => ApiAction("editconfiguration");
}

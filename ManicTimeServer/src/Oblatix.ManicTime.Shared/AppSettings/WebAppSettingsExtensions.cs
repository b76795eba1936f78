namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>The address people and mails reach the server at ("web.serverUrl").</summary>
public static class WebAppSettingsExtensions
{
	private const string ServerUrlKey = "web.serverUrl";

	/// <summary>The saved server URL, or the one the server listens on (with the machine name for "every address").</summary>
	public static string GetActualServerUrl(this IGlobalAppSettingsSnapshot snapshot)
	{
		var serverUrl = snapshot.Get<string?>(ServerUrlKey);
		if (!string.IsNullOrEmpty(serverUrl))
		{
			return serverUrl;
		}

		var hostName = snapshot.Get<string>("web.host.hostName");
		if (hostName is "+" or "*" or "0.0.0.0" or "")
		{
			hostName = Environment.MachineName.ToLowerInvariant();
		}

		var virtualDir = snapshot.Get<string?>("web.host.virtualDir")?.Trim('/');
		return $"{snapshot.Get<string>("web.host.protocol")}://{hostName}:{snapshot.Get<int>("web.host.portNumber")}/{virtualDir}";
	}

	public static void SetServerUrl(this IGlobalAppSettingsUpdater updater, string value) =>
		updater.Update(ServerUrlKey, value);

	/// <summary>Whether the server URL may be changed: not where each tenant is its own server (multitenancy).</summary>
	public static bool CanUpdateServerUrl(this IGlobalAppSettingsSnapshot snapshot) =>
		!snapshot.Get<bool>("multitenancy.enabled");
}

using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Mailing;

/// <summary>Links to the web UI that are handed out (in mails, to administrators), under the server URL from the settings.</summary>
public class MailUrlBuilder
{
	private readonly GlobalAppSettings _globalAppSettings;

	public MailUrlBuilder(GlobalAppSettings globalAppSettings)
	{
		_globalAppSettings = globalAppSettings;
	}

	/// <summary>The server's web address, from the settings, as the mails link to it.</summary>
	public string GetServerUrl()
	{
		return _globalAppSettings.GetSnapshot().GetActualServerUrl();
	}

	/// <summary>
	/// The page where a user sets its password with <paramref name="secret"/>: a lock secret (type 0, activation or a password reset
	/// by an administrator) or a password-reset secret (type 1, a forgotten password); the page posts to ui-api/account/setPassword/{secret}.
	/// </summary>
	public string GetSetPasswordUrl(string secret, int setPasswordType = 0)
	{
		// The trailing slash is trimmed so that a server URL with or without one gives a single
		// slash before "#". The secret is escaped so that characters such as "/" or "+" stay
		// inside one path segment.
		var serverUrl = _globalAppSettings.GetSnapshot().GetActualServerUrl().TrimEnd('/');
		return $"{serverUrl}/#/account/setPassword/{Uri.EscapeDataString(secret)}?setPasswordType={setPasswordType}";
	}
}

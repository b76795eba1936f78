using Microsoft.AspNetCore.Authentication.Cookies;

namespace Oblatix.ManicTime.Server.Authentication;

/// <summary>
/// These names are what the schemes are registered under and what authorization refers to.
/// </summary>
public static class ServerAuthenticationSchemes
{
	/// <summary>Bearer access tokens from /api/token, for desktop clients.</summary>
	public const string OAuth = "OAuth";

	/// <summary>The sign-in cookie of the web UI.</summary>
	public const string Cookies = CookieAuthenticationDefaults.AuthenticationScheme;
}

namespace Oblatix.ManicTime.Server.Authentication.OAuth;

/// <summary>The resource owner password credentials grant (OAuth 2.0) of the desktop-client API.</summary>
public class RopcgOptions
{
	/// <summary>Where clients post grant_type=password, username and password for an access token.</summary>
	public string TokenPath { get; set; } = "/api/token";

	/// <summary>How long an access token is good for.</summary>
	public TimeSpan AccessTokenExpireTimeSpan { get; set; } = TimeSpan.FromDays(1);
}

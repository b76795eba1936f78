using Microsoft.AspNetCore.Authentication;

namespace Oblatix.ManicTime.Server.Authentication.OAuth;

public static class RopcgAuthenticationExtensions
{
	/// <summary>The <see cref="ServerAuthenticationSchemes.OAuth"/> scheme: bearer access tokens from the token path.</summary>
	public static AuthenticationBuilder AddRopcgAuthentication(this AuthenticationBuilder builder, Action<AuthenticationSchemeOptions> configureOptions)
	{
		// Schemes and policies that name ServerAuthenticationSchemes.OAuth reach
		// RopcgAuthenticationHandler.
		return builder.AddScheme<AuthenticationSchemeOptions, RopcgAuthenticationHandler>(ServerAuthenticationSchemes.OAuth, configureOptions);
	}
}

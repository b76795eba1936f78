/*
 * Provides the two authentication setups that Startup chooses between. ManicTime mode uses cookies
 * by default with login at /login and also adds the token scheme. Its default policy requires a
 * user authenticated by either scheme. Windows mode only sets "Windows" as the default scheme.
 * Both register an "IsNotCloud" policy whose assertion always succeeds.
 */
using Oblatix.ManicTime.Server.Authentication;
using Oblatix.ManicTime.Server.Authentication.CookieAuthentication;
using Oblatix.ManicTime.Server.Authentication.OAuth;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.DependencyInjection;

namespace Oblatix.ManicTime.Server.Hosting;

public static class StartupAuthenticationConfigurations
{
	#region Other members

	public static void AddManicTimeAuthentication(
		this IServiceCollection services,
		Func<CookieValidator> createCookieValidator)
	{
		services.AddAuthorization(a =>
		{
			a.AddPolicy("IsNotCloud", e => e.RequireAssertion(c => true));

			// Lists both schemes, so the default policy accepts a bearer token or a cookie.
			var policy = new AuthorizationPolicyBuilder();
			policy.AuthenticationSchemes.Add(ServerAuthenticationSchemes.OAuth);
			policy.AuthenticationSchemes.Add(ServerAuthenticationSchemes.Cookies);
			policy.RequireAuthenticatedUser();

			a.DefaultPolicy = policy.Build();
		});

		services
			.AddAuthentication(a =>
			{
				a.DefaultScheme = ServerAuthenticationSchemes.Cookies;
				a.DefaultAuthenticateScheme = ServerAuthenticationSchemes.Cookies;
				a.DefaultChallengeScheme = ServerAuthenticationSchemes.Cookies;
			})
			.AddCookie(a =>
			{
				// The validator is created when the cookie options are built, and its methods
				// handle principal validation and both redirects.
				CookieValidator cookieValidator = createCookieValidator();

				a.LoginPath = "/login";

				a.Events =
					new CookieAuthenticationEvents
					{
						OnValidatePrincipal = cookieValidator.ValidateAsync,

						OnRedirectToLogin =
							cookieValidator.RedirectToLoginAsync,

						OnRedirectToAccessDenied =
							cookieValidator.RedirectToAccessDeniedAsync
					};

				// Sliding expiration renews the cookie on activity instead of letting it lapse at
				// a fixed time.
				a.SlidingExpiration = true;
			})
			.AddRopcgAuthentication(a => { });
	}

	public static void AddWindowsAuthentication(this IServiceCollection services)
	{
		services.AddAuthorization(a =>
		{
			a.AddPolicy("IsNotCloud", d => d.RequireAssertion(c => true));
		});

		services.AddAuthentication("Windows");
	}

	#endregion
}

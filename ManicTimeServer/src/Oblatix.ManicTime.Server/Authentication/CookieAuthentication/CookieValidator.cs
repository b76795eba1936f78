using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Http;
using Oblatix.ManicTime.Server.Controllers.Api;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Shared.Users.Caching;

namespace Oblatix.ManicTime.Server.Authentication.CookieAuthentication;

/// <summary>
/// Checks a sign-in cookie against its user on every request: the user must still be a ManicTime user that is not locked,
/// with the cookie secret the cookie was issued with (a new password gives a new one). Script and API requests that need a
/// sign-in get 401 or 403 rather than a redirect to the login page.
/// </summary>
public class CookieValidator
{
	private readonly UserCache _userCache;

	public CookieValidator(UserCache userCache)
	{
		_userCache = userCache;
	}

	public async Task ValidateAsync(CookieValidatePrincipalContext context)
	{
		var userKey = context.Principal?.FindFirstValue(ClaimTypes.NameIdentifier);
		var cookieSecret = context.Principal?.FindFirstValue(ClaimTypes.Hash);
		// Only a ManicTime user that is not locked (LockSecret null) matches; any other type or a
		// locked user rejects the cookie.
		var user = _userCache.Users.FirstOrDefault(a => a.UserType == ManicTimeUser.Type && a.UserKey == userKey && a.LockSecret == null);
		// A user without a cookie secret is rejected; the claim is compared with the Base64 of the
		// stored secret, so a new secret voids older cookies.
		if (user?.CookieSecret == null || cookieSecret != user.CookieSecret.ToBase64())
		{
			context.RejectPrincipal();
			// Signing out as well clears the cookie, so the browser stops sending it.
			await context.HttpContext.SignOutAsync(ServerAuthenticationSchemes.Cookies).ConfigureAwait(false);
		}
	}

	public Task RedirectToLoginAsync(RedirectContext<CookieAuthenticationOptions> context)
	{
		return RespondOrRedirect(context, StatusCodes.Status401Unauthorized);
	}

	public Task RedirectToAccessDeniedAsync(RedirectContext<CookieAuthenticationOptions> context)
	{
		return RespondOrRedirect(context, StatusCodes.Status403Forbidden);
	}

	private static Task RespondOrRedirect(RedirectContext<CookieAuthenticationOptions> context, int statusCode)
	{
		// API and script calls cannot use the login page, so they get only the status code.
		if (context.Request.IsApiRequest() || context.Request.IsJavascriptRequest())
		{
			context.Response.StatusCode = statusCode;
		}
		else
		{
			context.Response.Redirect(context.RedirectUri);
		}

		return Task.CompletedTask;
	}
}

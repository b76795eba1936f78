/*
 * Runs on each request and stores the signed-in server user in the RequestStore before calling the
 * next middleware, so later code reads it from there. With ManicTime authentication, the user key
 * is the name-identifier claim of the authenticated principal, or else of the OAuth scheme, and
 * the user is looked up in the UserCache. Otherwise the Windows identity becomes a WindowsUser,
 * which the user service fetches or creates.
 */
using System.Security.Claims;
using System.Security.Principal;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server.Authentication;
using Oblatix.ManicTime.Server.Host;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Shared.Users.Caching;

namespace Oblatix.ManicTime.Server.Users;

/// <summary>
/// Puts the signed-in user into <see cref="RequestStore.User"/>: the ManicTime user of the sign-in cookie or of the bearer
/// access token, or with Windows authentication the Windows user (made a server user on its first visit).
/// </summary>
public class UserMiddleware
{
	private readonly RequestDelegate _next;

	public UserMiddleware(RequestDelegate next)
	{
		_next = next;
	}

	public async Task Invoke(HttpContext context, RequestStore requestStore, UserCache userCache, GlobalAppSettings globalAppSettings)
	{
		requestStore.User = globalAppSettings.GetSnapshot().ManicTimeAuthenticationEnabled()
			? await GetManicTimeUserAsync(context, userCache)
			: await GetWindowsUserAsync(context);
		await _next(context);
	}

	private static async Task<ServerUser?> GetManicTimeUserAsync(HttpContext context, UserCache userCache)
	{
		// context.User counts only when it is authenticated. Otherwise the bearer token is tried
		// through the OAuth scheme, and a failed result leaves the request without a user.
		var principal = context.User.Identity?.IsAuthenticated == true ? context.User : null;
		if (principal == null)
		{
			var result = await context.AuthenticateAsync(ServerAuthenticationSchemes.OAuth);
			principal = result.Succeeded ? result.Principal : null;
		}

		var userKey = principal?.FindFirstValue(ClaimTypes.NameIdentifier);
		// Only users whose lock secret is null match, so a locked ManicTime user counts as signed
		// out. The store also gets null when no cached user has the key.
		return userKey == null ? null : userCache.Users.FirstOrDefault(a => a.UserType == ManicTimeUser.Type && a.UserKey == userKey && a.LockSecret == null);
	}

	private static async Task<ServerUser?> GetWindowsUserAsync(HttpContext context)
	{
		// On any other platform, or with an identity that is not an authenticated WindowsIdentity,
		// there is no user.
		if (!OperatingSystem.IsWindows() || context.User.Identity is not WindowsIdentity { IsAuthenticated: true } identity)
		{
			return null;
		}

		var windowsUser = WindowsUser.Create(identity, context.RequestServices.GetRequiredService<IWindowsUserFinder>().GetDisplayNameAsync);
		// RequestAborted cancels the lookup or creation when the client disconnects.
		var result = await context.RequestServices.GetRequiredService<IUserService>().GetOrCreateUserAsync(windowsUser, context.RequestAborted);
		return result.ServerUser;
	}
}

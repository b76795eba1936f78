/*
 * Answers the token path itself and passes every other request to the next middleware. A token
 * request goes through fixed steps: form content, password grant, then the user and password
 * check. It ends with an access token from RopcgAccessToken.Create that is good for
 * AccessTokenExpireTimeSpan.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;
using Microsoft.Net.Http.Headers;
using Newtonsoft.Json;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users.Caching;

namespace Oblatix.ManicTime.Server.Authentication.OAuth;

/// <summary>
/// The token endpoint: a form post of grant_type=password, username and password answers
/// {access_token, token_type: "bearer", expires_in}; wrong credentials answer 400 {"error": "invalid_grant"}.
/// </summary>
public class RopcgMiddleware
{
	private readonly RequestDelegate _next;
	private readonly RopcgOptions _options;

	public RopcgMiddleware(RequestDelegate next, IOptions<RopcgOptions> options)
	{
		_next = next;
		_options = options.Value;
	}

	public async Task Invoke(HttpContext context, UserCache userCache, PasswordHasher passwordHasher)
	{
		// Only a POST to TokenPath, matched ignoring case, is handled here.
		if (!HttpMethods.IsPost(context.Request.Method) || !context.Request.Path.Equals(_options.TokenPath, StringComparison.OrdinalIgnoreCase))
		{
			await _next(context);
			return;
		}

		using (Profiler.Task("RopcgMiddleware.Token"))
		{
			// These headers are set before any answer, so error answers are not cached either.
			context.Response.Headers.CacheControl = "no-store";
			context.Response.Headers.Pragma = "no-cache";
			if (!context.Request.HasFormContentType)
			{
				await WriteAsync(context, StatusCodes.Status400BadRequest, new { error = "invalid_request" });
				return;
			}

			var form = await context.Request.ReadFormAsync(context.RequestAborted);
			if (form["grant_type"] != "password")
			{
				await WriteAsync(context, StatusCodes.Status400BadRequest, new { error = "unsupported_grant_type" });
				return;
			}

			string? username = form["username"];
			string? password = form["password"];
			// Usernames are lowercased before they are matched against UserKey, so "Admin" finds
			// the key "admin". An empty username or password skips the lookup and ends as
			// invalid_grant.
			var user = string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password)
				? null
				: userCache.Users.SingleOrDefault(a => a.UserType == ManicTimeUser.Type && a.UserKey == username.ToLowerInvariant() && a.LockSecret == null);
			// Unknown, locked and wrong-password users all get the same invalid_grant. A user
			// without a CookieSecret is refused too, since the token is signed with it.
			if (user?.CookieSecret == null || !passwordHasher.VerifyHashedPassword(user.Password, password!))
			{
				await WriteAsync(context, StatusCodes.Status400BadRequest, new { error = "invalid_grant" });
				return;
			}

			// With the default of one day, expires_in is 86400.
			await WriteAsync(context, StatusCodes.Status200OK, new
			{
				access_token = RopcgAccessToken.Create(user, DateTimeOffset.UtcNow.Add(_options.AccessTokenExpireTimeSpan)),
				token_type = "bearer",
				expires_in = (long)_options.AccessTokenExpireTimeSpan.TotalSeconds
			});
		}
	}

	/// <summary>
	/// Writes the body as JSON with the given status code.
	/// </summary>
	private static async Task WriteAsync(HttpContext context, int statusCode, object body)
	{
		context.Response.StatusCode = statusCode;
		context.Response.ContentType = "application/json;charset=UTF-8";
		await context.Response.WriteAsync(JsonConvert.SerializeObject(body), context.RequestAborted);
	}
}

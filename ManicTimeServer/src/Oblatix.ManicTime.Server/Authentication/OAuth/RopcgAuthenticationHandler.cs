/*
 * Authenticates API requests by a bearer access token. RopcgAccessToken checks the token against
 * the cached users, and a valid token yields a principal that carries the user's key and display
 * name.
 */
using System.Security.Claims;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Net.Http.Headers;
using Oblatix.ManicTime.Shared.Users.Caching;

namespace Oblatix.ManicTime.Server.Authentication.OAuth;

/// <summary>Signs in the user of the bearer access token (<see cref="RopcgAccessToken"/>) of the Authorization header.</summary>
public class RopcgAuthenticationHandler : AuthenticationHandler<AuthenticationSchemeOptions>
{
	private const string BearerPrefix = "Bearer ";

	private readonly UserCache _userCache;

	public RopcgAuthenticationHandler(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder, UserCache userCache)
		: base(options, logger, encoder)
	{
		_userCache = userCache;
	}

	protected override Task<AuthenticateResult> HandleAuthenticateAsync()
	{
		string? authorization = Request.Headers[HeaderNames.Authorization];
		// A request with no bearer token gets NoResult, which leaves it to the other schemes, such
		// as the sign-in cookie.
		if (authorization == null || !authorization.StartsWith(BearerPrefix, StringComparison.OrdinalIgnoreCase))
		{
			return Task.FromResult(AuthenticateResult.NoResult());
		}

		var user = RopcgAccessToken.Validate(authorization[BearerPrefix.Length..].Trim(), _userCache.Users, TimeProvider.GetUtcNow());
		if (user == null)
		{
			// A bearer token was given but is wrong or expired, so this is a failure rather than
			// no result.
			return Task.FromResult(AuthenticateResult.Fail("The access token is not valid."));
		}

		// NameIdentifier holds UserKey, the same claim that CookieValidator reads.
		var identity = new ClaimsIdentity(new[]
		{
			new Claim(ClaimTypes.NameIdentifier, user.UserKey),
			new Claim(ClaimTypes.Name, user.DisplayName)
		}, Scheme.Name);
		return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(identity), Scheme.Name)));
	}
}

using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.WebUtilities;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Authentication.OAuth;

/// <summary>
/// Access tokens: "userId.expiry.signature", the signature an HMAC-SHA256 keyed with the user's <see cref="ServerUser.CookieSecret"/>,
/// and the user's <see cref="ServerUser.Token"/> itself, the tracker's access token of the setup file (ui-api/setup).
/// They hold across restarts, and end with their expiry or when the user gets new secrets (new password).
/// </summary>
public static class RopcgAccessToken
{
	public static string Create(ServerUser user, DateTimeOffset expires)
	{
		// The payload is the user id and the expiry in Unix seconds, both invariant digits: user
		// 42 with expiry 1000 gives "42.1000.<signature>".
		var payload = user.UserId.ToString(CultureInfo.InvariantCulture) + "." + expires.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);
		return payload + "." + Sign(user, payload);
	}

	/// <summary>The signed-in ManicTime user the token is good for, or null.</summary>
	public static ServerUser? Validate(string token, IEnumerable<ServerUser> users, DateTimeOffset now)
	{
		var parts = token.Split('.');
		// A token with no dot is compared whole against a user's own Token, in fixed time. Only
		// ManicTime users who are not locked can match.
		if (parts.Length == 1)
		{
			return users.FirstOrDefault(a => a.UserType == ManicTimeUser.Type && a.LockSecret == null && a.Token != null
				&& CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(a.Token), Encoding.UTF8.GetBytes(token)));
		}

		// NumberStyles.None refuses signs and spaces, so "+42" or " 42" fail. An expiry equal to
		// now already counts as expired.
		if (parts.Length != 3
			|| !int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var userId)
			|| !long.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var expires)
			|| DateTimeOffset.FromUnixTimeSeconds(expires) <= now)
		{
			return null;
		}

		var user = users.FirstOrDefault(a => a.UserId == userId && a.UserType == ManicTimeUser.Type && a.LockSecret == null);
		// The signature is computed again from the first two parts, so a changed id or expiry no
		// longer matches. A user without a CookieSecret never validates.
		return user?.CookieSecret != null
			&& CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(Sign(user, parts[0] + "." + parts[1])), Encoding.ASCII.GetBytes(parts[2]))
				? user
				: null;
	}

	private static string Sign(ServerUser user, string payload)
	{
		// Callers must make sure CookieSecret is not null first; both call paths check it before
		// signing.
		return WebEncoders.Base64UrlEncode(HMACSHA256.HashData(Encoding.UTF8.GetBytes(user.CookieSecret!), Encoding.UTF8.GetBytes(payload)));
	}
}

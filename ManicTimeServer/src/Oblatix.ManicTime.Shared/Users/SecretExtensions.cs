using System.Security.Cryptography;
using System.Text;

namespace Oblatix.ManicTime.Shared.Users;

/// <summary>The forms in which user secrets (lock, password-reset, token, cookie) are kept and compared.</summary>
public static class SecretExtensions
{
	/// <summary>The lower-case hex SHA-256 of the UTF-8 text: the stored form of a secret that is mailed or sent as a link.</summary>
	public static string ToSha256(this string value)
	{
		// Always 64 hex characters.
		return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
	}

	/// <summary>
	/// An encoding, not a hash: Convert.FromBase64String gives the text back.
	/// </summary>
	public static string ToBase64(this string value)
	{
		return Convert.ToBase64String(Encoding.UTF8.GetBytes(value));
	}
}

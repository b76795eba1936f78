using System.Security.Cryptography;
using Oblatix.ManicTime.Server.Security;

namespace Oblatix.ManicTime.Server.Users;

/// <summary>
/// Keeps a locked user's secret (<see cref="Shared.Users.ServerUser.LockSecret"/>) encrypted with the server's key (<see cref="Crypter"/>):
/// the set-password link of a user not activated yet can be shown and mailed again, and nobody reading the database can use it.
/// </summary>
public static class LockSecretProtector
{
	public static string Protect(string secret)
	{
		return Crypter.Encrypt(secret);
	}

	/// <summary>The secret, or null when <paramref name="protectedSecret"/> was not made by <see cref="Protect"/>.</summary>
	public static string? Unprotect(string? protectedSecret)
	{
		try
		{
			// A null input returns null without touching the key.
			return protectedSecret == null ? null : Crypter.Decrypt(protectedSecret);
		}
		catch (CryptographicException)
		{
			// Text that is not from Protect, or was encrypted with another key, fails to decrypt.
			// Callers get null instead of an exception.
			return null;
		}
	}
}

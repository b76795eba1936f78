/*
 * Wraps Identity's PasswordHasher<object> and passes null for the user argument, which the default
 * hasher doesn't use.
 */
using Microsoft.AspNetCore.Identity;

namespace Oblatix.ManicTime.Server.Security;

/// <summary>Salted PBKDF2 password hashes (ASP.NET Core Identity's format).</summary>
public class PasswordHasher
{
	private readonly PasswordHasher<object> _passwordHasher = new();

	public string HashPassword(string password)
	{
		return _passwordHasher.HashPassword(null!, password);
	}

	public bool VerifyHashedPassword(string? hashedPassword, string password)
	{
		// A null or empty stored hash never matches, and SuccessRehashNeeded still counts as a
		// match.
		return !string.IsNullOrEmpty(hashedPassword) && _passwordHasher.VerifyHashedPassword(null!, hashedPassword, password) != PasswordVerificationResult.Failed;
	}
}

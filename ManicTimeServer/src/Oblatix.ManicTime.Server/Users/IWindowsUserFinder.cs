namespace Oblatix.ManicTime.Server.Users;

/// <summary>Looks Windows accounts up in the domain (or on this machine when it is in none). Windows only.</summary>
public interface IWindowsUserFinder
{
	/// <summary>The account of a user name (name or DOMAIN\name), or null.</summary>
	WindowsUser? Find(string username);

	WindowsUser? FindBySecurityId(string securityId);

	/// <summary>
	/// UserMiddleware passes this to WindowsUser.Create as the display-name lookup.
	/// </summary>
	Task<string?> GetDisplayNameAsync(string securityId, TimeSpan timeout, CancellationToken cancellationToken);
}

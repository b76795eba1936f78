/*
 * Wraps a Windows account as a user source: the security id is its user key and DOMAIN\name is its
 * user name. The display name is not stored. It is fetched when asked for, through the delegate
 * given at construction, which receives the security id, a timeout and a cancellation token.
 */
using System.Runtime.Versioning;
using System.Security.Principal;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

/// <summary>A Windows or Active Directory account, known by its security id.</summary>
public class WindowsUser : IUserSource
{
	public const string Type = "Windows";

	private readonly Func<string, TimeSpan, CancellationToken, Task<string?>> _getDisplayNameAsync;

	public WindowsUser(string securityId, string username, string samAccountName, Func<string, TimeSpan, CancellationToken, Task<string?>> getDisplayNameAsync)
	{
		UserKey = securityId;
		Username = username;
		SamAccountName = samAccountName;
		_getDisplayNameAsync = getDisplayNameAsync;
	}

	public string UserType => Type;

	/// <summary>The security id.</summary>
	public string UserKey { get; }

	/// <summary>DOMAIN\name.</summary>
	public string Username { get; }

	public string SamAccountName { get; }

	[SupportedOSPlatform("windows")]
	public static WindowsUser Create(WindowsIdentity identity, Func<string, TimeSpan, CancellationToken, Task<string?>> getDisplayNameAsync)
	{
		// The SamAccountName is the text after the first backslash: "CORP\anna" gives "anna". With
		// no backslash, IndexOf returns -1, so the range starts at 0 and the whole name is used.
		return new WindowsUser(identity.User!.Value, identity.Name, identity.Name[(identity.Name.IndexOf('\\') + 1)..], getDisplayNameAsync);
	}

	public async Task<UserDetails> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken)
	{
		return new UserDetails(await _getDisplayNameAsync(UserKey, timeout, cancellationToken).ConfigureAwait(false));
	}
}

/*
 * Finds Windows accounts with System.DirectoryServices.AccountManagement, by SAM account name or
 * by security id, and turns them into WindowsUser objects. Their display names are fetched later
 * through GetDisplayNameAsync.
 */
using System.DirectoryServices.AccountManagement;
using System.Runtime.Versioning;

namespace Oblatix.ManicTime.Server.Users;

[SupportedOSPlatform("windows")]
public class WindowsUserFinder : IWindowsUserFinder
{
	public WindowsUser? Find(string username)
	{
		return Find(IdentityType.SamAccountName, username);
	}

	public WindowsUser? FindBySecurityId(string securityId)
	{
		return Find(IdentityType.Sid, securityId);
	}

	public Task<string?> GetDisplayNameAsync(string securityId, TimeSpan timeout, CancellationToken cancellationToken)
	{
		// The directory query runs on the thread pool. WaitAsync throws TimeoutException after the
		// timeout and does not stop the query itself.
		return Task.Run(() =>
		{
			using var context = CreateContext();
			using var principal = UserPrincipal.FindByIdentity(context, IdentityType.Sid, securityId);
			return principal?.DisplayName;
		}, cancellationToken).WaitAsync(timeout, cancellationToken);
	}

	private WindowsUser? Find(IdentityType identityType, string value)
	{
		using var context = CreateContext();
		using var principal = UserPrincipal.FindByIdentity(context, identityType, value);
		if (principal?.Sid == null)
		{
			return null;
		}

		// An account without an account domain SID is prefixed with the machine name. Any other
		// account gets the context's name, or else the domain of the process's user.
		var domain = principal.Sid.AccountDomainSid == null ? Environment.MachineName : principal.Context.Name ?? Environment.UserDomainName;
		return new WindowsUser(principal.Sid.Value, domain + "\\" + principal.SamAccountName, principal.SamAccountName, GetDisplayNameAsync);
	}

	private static PrincipalContext CreateContext()
	{
		// When no domain controller answers, the local machine's accounts are searched instead.
		try
		{
			return new PrincipalContext(ContextType.Domain);
		}
		catch (PrincipalServerDownException)
		{
			return new PrincipalContext(ContextType.Machine);
		}
	}
}

using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService
{
	/// <summary>Whether fewer users than <paramref name="limit"/> count against the licence: those not archived.</summary>
	private async Task<bool> IsUserCountBelowLicenseLimitInternalAsync(int limit, CancellationToken cancellationToken)
	{
		// Archived users are left out. With a limit of 5 and 5 active users, this is false.
		var users = await _userDatabase.GetAsync(UserDatabaseQuery.All with { IncludeArchived = false }, cancellationToken).ConfigureAwait(false);
		return users.Length < limit;
	}
}

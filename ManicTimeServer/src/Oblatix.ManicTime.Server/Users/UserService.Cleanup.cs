/*
 * Maintenance operations on stored users: locking one user found by type and key with a protected
 * lock secret, purging references for users marked as deleted, and clearing password resets older
 * than a day. Each method reads users from the user database, then saves changed records back one
 * by one.
 */
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Users;
public partial class UserService : IUserService
{
	public async Task<ServerUser?> LockUserAsync(IUserSource user, CancellationToken cancellationToken)
	{
		using var _ = Profiler.Task("UserService.LockUserAsync");

		var manicTimeUser = (ManicTimeUser) user;
		// A lock request without a secret is rejected before any database read.
		if(string.IsNullOrEmpty(manicTimeUser.LockSecret))
		{
			throw new ArgumentException("LockUser arguments are missing.");
		}

		var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken).ConfigureAwait(false);
		// SingleOrDefault throws if the type and key match more than one user; no match returns
		// null.
		var queriedUser = users.SingleOrDefault();
		if (queriedUser == null)
		{
			return null;
		}
		var newUser = queriedUser.Lock(LockSecretProtector.Protect(manicTimeUser.LockSecret));
		return await _userDatabase.SaveAsync(newUser, cancellationToken).ConfigureAwait(false);
	}

	public async Task RemoveAllDeletedUserReferencesAsync(CancellationToken cancellationToken)
	{
		using var _ = Profiler.Task("UserService.RemoveAllDeletedUserReferences");

		// The query must include users marked as deleted; only those with Deleted set are then
		// processed.
		var queriedUsers = await _userDatabase.GetAsync(UserDatabaseQuery.All with {IncludeMarkedAsDeleted = true}, cancellationToken).ConfigureAwait(false);
		var deletedUsers = queriedUsers.Where(a => a.Deleted);
		foreach (var deletedUser in deletedUsers)
		{
			await RemoveAllUserReferencesAsync(deletedUser.UserId, cancellationToken);
		}
	}

	public async Task RemoveAllExpiredPasswordResetsAsync(CancellationToken cancellationToken)
	{
		using var _ = Profiler.Task("UserService.RemoveAllExpiredPasswordResetsAsync");

		var users = await _userDatabase.GetAsync(UserDatabaseQuery.All, cancellationToken).ConfigureAwait(false);
		// A reset is expired only when TotalDays exceeds 1: 25 hours gives about 1.04 and is
		// cleared, while exactly 24 hours is kept.
		var expiredResets = users.Where(a => a.PasswordResetSecret != null && a.PasswordResetDate != null && DateTime.Now.Subtract(a.PasswordResetDate.Value).TotalDays > 1);
		foreach (var user in expiredResets)
		{
			await _userDatabase.SaveAsync(user.RemoveResetPassword(), cancellationToken).ConfigureAwait(false);
		}
	}
}

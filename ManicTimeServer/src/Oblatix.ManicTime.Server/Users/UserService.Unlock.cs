/*
 * Records mail errors and unlocks locked users, and refreshes user names from the Windows user
 * lookup. A mail error is saved only for a ManicTime-type user that still has a stored lock
 * secret. Unlocking needs the caller's lock secret to match the stored one after unprotecting. It
 * then stores a new password hash and the token and cookie secret in one save. Name refresh
 * handles users one at a time, in sequence.
 */
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        public async Task SetMailErrorAsync(int userId, string mailError, CancellationToken cancellationToken)
        {
            using var t = Profiler.Task("UserService.SetMailErrorAsync");
            // Filtering by the single id means SingleOrDefault yields null when no user matches.
            var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(new[] { userId }), cancellationToken).ConfigureAwait(false);
            var user = users.SingleOrDefault();

            if (user == null)
                throw new ArgumentException($"User with id {userId} could not be found.");

            if (user.UserType != "ManicTime")
                throw new InvalidOperationException("Invalid user type");

            // Null and empty stored lock secrets are both rejected.
            if (string.IsNullOrEmpty(user.LockSecret))
                throw new InvalidOperationException("Invalid user active status.");

            user = user.SetMailError(mailError);
            await _userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(false);
        }

        public async Task<ServerUser?> UnlockUserAsync(Shared.Users.IUserSource user, CancellationToken cancellationToken)
        {
            using var t = Profiler.Task("UserService.UnlockUserAsync");

            // The cast throws if the source is not a ManicTimeUser; all four secrets must then be
            // non-empty.
            var manicTimeUser = (ManicTimeUser)user;
            if (string.IsNullOrEmpty(manicTimeUser.LockSecret) || string.IsNullOrEmpty(manicTimeUser.Password) || string.IsNullOrEmpty(manicTimeUser.Token) || string.IsNullOrEmpty(manicTimeUser.CookieSecret))
                throw new ArgumentException("UnlockUser arguments are missing.");

            var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken).ConfigureAwait(false);
            var existing = users.SingleOrDefault();

            // A missing user or a null lock secret returns null rather than throwing, so callers
            // cannot tell which check failed.
            if (existing?.LockSecret is null)
                return null;

            // The stored lock secret is kept protected, so it is unprotected before comparing it
            // with the plain value supplied; a mismatch also returns null.
            if (LockSecretProtector.Unprotect(existing.LockSecret) != manicTimeUser.LockSecret)
                return null;

            // Only the hash of the password is stored; the token and cookie secret are stored
            // after ToBase64 conversion.
            var hash = _passwordHasher.HashPassword(manicTimeUser.Password);
            var token = manicTimeUser.Token.ToBase64();
            var cookieSecret = manicTimeUser.CookieSecret.ToBase64();

            var result = existing.Unlock(hash, token, cookieSecret);
            return await _userDatabase.SaveAsync(result, cancellationToken).ConfigureAwait(false);
        }

        public async Task UpdateNameFromActiveDirectoryAsync(Shared.Users.ServerUser user, CancellationToken cancellationToken)
        {
            using var t = Profiler.Task("UserService.UpdateNameFromActiveDirectory");
            // The lookup runs only when the authentication type is "Windows", using UserKey as the
            // security id; otherwise nothing changes.
            var windowsUser = _globalAppSettings.GetSnapshot().AuthenticationType() == "Windows" ? _windowsUserFinder.FindBySecurityId(user.UserKey) : null;
            if (windowsUser == null) return;

            var userDetails = await windowsUser.GetUserDetailsAsync(TimeSpan.FromSeconds(30), cancellationToken);
            var name = userDetails?.Name;

            // Saves only on a change: a null name keeps the current display name, so with a null
            // name and an unchanged username nothing is written.
            if ((name != null && user.DisplayName != name) || user.Username != windowsUser.Username)
                await _userDatabase.SaveAsync(user.Update(windowsUser.Username, name ?? user.DisplayName, user.UserKey), cancellationToken).ConfigureAwait(false);
        }

        public async Task UpdateNamesFromActiveDirectoryAsync(IEnumerable<Shared.Users.ServerUser> users, CancellationToken cancellationToken)
        {
            using var t = Profiler.Task("UserService.UpdateNamesFromActiveDirectory");
            foreach (var user in users)
                await UpdateNameFromActiveDirectoryAsync(user, cancellationToken).ConfigureAwait(false);
        }
    }
}

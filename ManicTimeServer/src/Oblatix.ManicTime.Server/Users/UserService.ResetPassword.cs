/*
 * This part of the user service rewrites stored users. It renames users whose names clash when
 * case is ignored, and it sets a new password either through a mailed reset secret or without one.
 * Both password paths hash the new password with the password hasher and pass only SHA-256 hashes
 * of the new token and cookie secret to the database. They then save the updated user and return
 * what SaveAsync gives back.
 */
using System.Runtime.CompilerServices;
using System.Security;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    public async Task RenameDuplicateUsernames(CancellationToken cancellationToken)
    {
        using (Profiler.Task("UserService.RenameDuplicateUsernames"))
        {
            var users = await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false);

            // Grouping ignores case, so "Anna" and "anna" form one group. Users without a name are
            // left out, and only groups of two or more are handled.
            var duplicates = users.Where(u => u.Username != null)
                                  .GroupBy(u => u.Username, StringComparer.OrdinalIgnoreCase)
                                  .ToDictionary(g => g.Key, g => g.ToArray())
                                  .Where(kv => kv.Value.Length > 1);

            foreach (var pair in duplicates)
            {
                // With Windows authentication, the account of the group's name is looked up, and
                // the user whose name exactly equals its SamAccountName keeps the name. Otherwise,
                // or when no name matches exactly, the first user of the group keeps it.
                var windowsUser = _globalAppSettings.GetSnapshot().AuthenticationType() == "Windows"
                    ? _windowsUserFinder.Find(pair.Key)
                    : null;

                var activeUser = windowsUser != null
                    ? pair.Value.FirstOrDefault(u => u.Username != null && u.Username.Equals(windowsUser.SamAccountName, StringComparison.Ordinal))
                        ?? pair.Value[0]
                    : pair.Value[0];

                var i = 0;
                foreach (var user in pair.Value.Where(u => u != activeUser))
                {
                    // Each other user gets a suffix in turn. For a group of "Anna", "anna" and
                    // "ANNA" with the first kept, the others become "anna_old" and "ANNA_old1".
                    // Each user's own spelling is kept.
                    var newUsername = user.Username + "_old" + (i == 0 ? "" : i.ToString());

                    // Only the user name changes; the display name and user key are passed back
                    // unchanged.
                    await _userDatabase.SaveAsync(user.Update(
                        username: newUsername,
                        displayName: user.DisplayName,
                        userKey: user.UserKey
                    ), cancellationToken).ConfigureAwait(false);

                    ApplicationLog.WriteInfo($"User with id {user.UserId} renamed from {user.Username} to {newUsername}.");

                    ++i;
                }
            }
        }
    }

    public async Task<ServerUser?> ResetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
    {
        using (Profiler.Task("UserService.ResetPasswordAsync"))
        {
            // All four values are required. An empty one throws, while a wrong secret only returns
            // null below.
            if (string.IsNullOrEmpty(manicTimeUser.PasswordResetSecret)
                || string.IsNullOrEmpty(manicTimeUser.Password)
                || string.IsNullOrEmpty(manicTimeUser.Token)
                || string.IsNullOrEmpty(manicTimeUser.CookieSecret)
            )
            {
                throw new ArgumentException("ResetPassword arguments are missing.");
            }

            var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken).ConfigureAwait(false);
            // SingleOrDefault throws when more than one user has this type and key.
            var user = users.SingleOrDefault();

            // The database holds the SHA-256 of the reset secret, so the given secret is hashed
            // before comparing. The result is null when no user is found or it has no stored reset
            // secret.
            if (user?.PasswordResetSecret == null || user.PasswordResetSecret != manicTimeUser.PasswordResetSecret.ToSha256())
                return null;

            var newPasswordHash = _passwordHasher.HashPassword(manicTimeUser.Password);
            var token = manicTimeUser.Token.ToSha256();
            var cookieSecret = manicTimeUser.CookieSecret.ToSha256();
            var newUser = user.ResetPassword(newPasswordHash, token, cookieSecret);

            return await _userDatabase.SaveAsync(newUser, cancellationToken).ConfigureAwait(false);
        }
    }

    public async Task<ServerUser?> ResetPasswordHardAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
    {
        using (Profiler.Task("UserService.ResetPasswordHardAsync"))
        {
            // Unlike ResetPasswordAsync, no reset secret is required or checked.
            if (string.IsNullOrEmpty(manicTimeUser.Password)
                || string.IsNullOrEmpty(manicTimeUser.Token)
                || string.IsNullOrEmpty(manicTimeUser.CookieSecret)
            )
            {
                throw new ArgumentException("ResetPasswordHard arguments are missing.");
            }

            var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken).ConfigureAwait(false);
            var user = users.SingleOrDefault();

            if (user == null)
                return null;

            var newPasswordHash = _passwordHasher.HashPassword(manicTimeUser.Password);
            var token = manicTimeUser.Token.ToSha256();
            var cookieSecret = manicTimeUser.CookieSecret.ToSha256();
            var newUser = user.ResetPasswordHard(newPasswordHash, token, cookieSecret);

            return await _userDatabase.SaveAsync(newUser, cancellationToken).ConfigureAwait(false);
        }
    }
}

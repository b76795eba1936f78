/*
 * Handles password-reset requests and single-user lookup by user type and key. ForgetPasswordAsync
 * checks the reset data, loads the matching user, turns away locked users, and saves the reset
 * secret hashed through ToSha256 along with its date. GetAsync runs the same lookup query.
 */
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.AspNetCore.Authorization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    public async Task<ServerUser> ForgetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
    {
        using (Profiler.Task("UserService.ForgetPasswordAsync"))
        {
            // An empty secret counts as missing, just like a null one, and the date must also be
            // set; either gap throws before any database call.
            if (string.IsNullOrEmpty(manicTimeUser.PasswordResetSecret) || !manicTimeUser.PasswordResetDate.HasValue)
            { throw new ArgumentException("ForgetPassword arguments are missing."); }

            var dbUser = (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken).ConfigureAwait(false)).SingleOrDefault();
            if (dbUser == null)
            { return null; }

            // A locked user returns the same null as an unknown user, so callers cannot tell the
            // two apart.
            if (!string.IsNullOrEmpty(dbUser.LockSecret))
            { return null; }

            var updatedServerUser = dbUser.ForgetPassword(manicTimeUser.PasswordResetSecret.ToSha256(), manicTimeUser.PasswordResetDate.Value);

            // The database keeps the secret's hash; the caller gets the secret itself, to mail it.
            return (await _userDatabase.SaveAsync(updatedServerUser, cancellationToken).ConfigureAwait(false)) with { PasswordResetSecret = manicTimeUser.PasswordResetSecret };
        }
    }

    public async Task<ServerUser> GetAsync(IUserSource userSource, CancellationToken cancellationToken)
    {
        using (Profiler.Task("UserService.GetAsync"))
        {
            var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(userSource.UserType, userSource.UserKey), cancellationToken).ConfigureAwait(false);
            // Returns null when nothing matches; SingleOrDefault throws if the query yields more
            // than one user.
            return users.SingleOrDefault();
        }
    }
}

using Autofac.Features.OwnedInstances;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Cryptography;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Shell;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Shared.Users.External;
using Oblatix.Shared.Collections;
using Oblatix.Shared.Disposing;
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
            if (string.IsNullOrEmpty(manicTimeUser.PasswordResetSecret) || !manicTimeUser.PasswordResetDate.HasValue)
            { throw new ArgumentException("ForgetPassword arguments are missing."); }

            var dbUser = (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken).ConfigureAwait(false)).SingleOrDefault();
            if (dbUser == null)
            { return null; }

            if (!string.IsNullOrEmpty(dbUser.LockSecret))
            { return null; }

            var updatedServerUser = dbUser.ForgetPassword(manicTimeUser.PasswordResetSecret.GetValueforForgotPasswordSecret(), manicTimeUser.PasswordResetDate.Value);

            return await _userDatabase.SaveAsync(updatedServerUser, cancellationToken).ConfigureAwait(false);
        }
    }

    public async Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetAllowedOperationsForUsersAsync(IEnumerable<ServerUser> users,
        int currentUserId, CancellationToken cancellationToken)
    {
        var authenticationType = _globalAppSettings.GetSnapshot().AuthenticationType();
        var canAddNewUsers = await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);

        var usersOperatinBuilder = new UsersAllowedOperationsBuilder(new UserAllowedOperationsBuilder(authenticationType, currentUserId, canAddNewUsers));
        return users.ToDictionary(static a => a.UserId, usersOperatinBuilder.For);
    }

    public async Task<ServerUser> GetAsync(IUserSource userSource, CancellationToken cancellationToken)
    {
        using (Profiler.Task("UserService.GetAsync"))
        {
            var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(userSource.UserType, userSource.UserKey), cancellationToken).ConfigureAwait(false);
            return users.SingleOrDefault();
        }
    }

    public async Task<GetOrCreateUserResult> GetOrCreateAsync(IUserSource userSource, CancellationToken cancellationToken)
    {
        using (await _userPublishGate.EnterAsync(cancellationToken).ConfigureAwait(false))
        {
            var foundUserLogins = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(userSource.UserType, userSource.UserKey), cancellationToken).ConfigureAwait(false);
            var foundUser = foundUserLogins.SingleOrDefault();
            if (foundUser != null)
            {
                var needSync = foundUser.NeedToUpdateUser(userSource);
                if (needSync)
                {
                    var refreshedReadOnlyUser = foundUser.Refresh(userSource);
                    await _userDatabase.SaveAsync(refreshedReadOnlyUser, cancellationToken).ConfigureAwait(false);
                }
                return GetOrCreateUserResult.ExistingUser(foundUser);
            }

            var serverUser = userSource.ToServerUser();
            await _userDatabase.SaveAsync(serverUser, cancellationToken).ConfigureAwait(false);
            return GetOrCreateUserResult.NewUser(serverUser);
        }
    }
}

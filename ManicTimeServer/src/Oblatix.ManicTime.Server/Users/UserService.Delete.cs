/*
 * Removes users in two ways, each reloading the stored record first. Deletion looks up by id,
 * saves the deleted state, then clears references to that id. Deactivation looks up by type and
 * key, archives the user and returns the saved result.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

#pragma warning disable CA1848  // Use the LoggerMessage delegates
#pragma warning disable CA2012  // Don't warn about using ValueTasks in fields

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    { 
        public async Task DeleteAsync(int userId, CancellationToken cancellationToken)
        {
            using var p = Profiler.Task("UserService.Delete");

            var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(userId), cancellationToken).ConfigureAwait(false);
            var user = users.SingleOrDefault();
            // A missing or already deleted user returns without error, so repeated calls do
            // nothing more.
            if (user is null || user.Deleted)
                return;

            await _userDatabase.SaveAsync(user.Delete(), cancellationToken).ConfigureAwait(false);
            // Runs only after the deleted state is saved; if that save throws, no references are
            // removed.
            await RemoveAllUserReferencesAsync(userId, cancellationToken).ConfigureAwait(false);
        }

        public async Task<ServerUser?> DeactivateAsync(ServerUser serverUser, CancellationToken cancellationToken)
        {
            var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(serverUser.UserType, serverUser.UserKey), cancellationToken).ConfigureAwait(false);
            var user = users.SingleOrDefault();
            if (user is null)
                return null;

            // Archives the freshly loaded record; the passed-in user only supplies the lookup
            // keys.
            return await _userDatabase.SaveAsync(user.Archive(), cancellationToken).ConfigureAwait(false);
        }
    }
}

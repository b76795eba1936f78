using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Server.Users.Groups;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Time;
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
            if (user is null || user.Deleted)
                return;

            await _userDatabase.SaveAsync(user.Delete(), cancellationToken).ConfigureAwait(false);
            await RemoveAllUserReferencesAsync(userId, cancellationToken).ConfigureAwait(false);
        }

        public async Task<ServerUser?> DeactivateAsync(ServerUser serverUser, CancellationToken cancellationToken)
        {
            var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(serverUser.UserType, serverUser.UserKey), cancellationToken).ConfigureAwait(false);
            var user = users.SingleOrDefault();
            if (user is null)
                return null;

            return await _userDatabase.SaveAsync(user.Deactivate(), cancellationToken).ConfigureAwait(false);
        }
        
        private async Task RemoveAllUserReferencesAsync(int userId, CancellationToken cancellationToken)
        {
            var snapshot = _globalAppSettings.GetSnapshot();
            var multitenant = snapshot.AuthenticationType() == "OpenIdConnect" && snapshot.Get<bool>("multitenancy.enabled");

            using var updater = multitenant
                ? await _globalAppSettings.GetUpdaterAsync(CancellationToken.None)
                : await _globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None);
            {
                var workTimeCustomWorkTime = updater.GetWorkTimeCustomWorkTime();
                var toRemove = workTimeCustomWorkTime.Where(s => s.UserId == userId).ToArray();

                if (toRemove.Any())
                {
                    workTimeCustomWorkTime.RemoveRange(toRemove);
                    updater.SetWorkTimeCustomWorkTime(workTimeCustomWorkTime);
                    await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
                }
            }
        }

        private async Task DeleteUserTimelinesAsync(int userId, CancellationToken cancellationToken)
        {
            var timelines = await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false);
            var users = timelines.Where(t => t.UserId == userId);
            foreach (var user in users)
                await _timelineService.DeleteTimelineAsync(user.TimelineKey, "DeleteUser", null, cancellationToken).ConfigureAwait(false);
        }
    }
}

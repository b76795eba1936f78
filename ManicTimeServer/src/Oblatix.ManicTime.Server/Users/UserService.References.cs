/*
 * Deletes a user along with the data that points to them: timelines, server roles, leave and
 * notification records, team memberships, custom work time settings and diagnostic screenshots. It
 * then deletes the user record and every root key in the user's scope of the global app settings.
 * The steps run in sequence under one profiler scope, each awaited before the next starts.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Extensions.Logging;
using System.Security.Cryptography;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Server.Controllers.WebSite.Shared;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        public async Task RemoveAllUserReferencesAsync(int userId, CancellationToken cancellationToken)
        {
            using (Profiler.Task("UserService.RemoveAllUserReferences"))
            {

                await DeleteUserTimelinesAsync(userId, cancellationToken).ConfigureAwait(false);

                await _serverRoleDatabase.RemoveUserFromAllServerRolesAsync(userId, cancellationToken);

                // Leave, notification and, with multitenancy enabled, leave type deletions run
                // inside this tenant scope built from the user id; the leave type call takes no
                // user id and works on the tenant.
                using (_tenantScopeFactory.Create(userId))
                {
                    await _leaveService.DeleteAllForUserAsync(userId, cancellationToken);
                    await _notificationService.DeleteAllForUser(userId, cancellationToken);

                    if (_multitenancySettings.Enabled)
                        await _leaveTypeDatabase.DeleteAllForTenantAsync(cancellationToken);
                }

                // Delete references to the user.
                foreach (var team in await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false))
                {
                    // Only teams that list the user are saved again, so the other teams are not
                    // written.
                    if (team.Members.Any(m => m.UserId == userId))
                    {
                        await _teamDatabase.SaveAsync(team.RemoveMember(userId), cancellationToken).ConfigureAwait(false);
                    }
                }

                await DeleteCustomWorkTimeSettingsAsync(userId, cancellationToken).ConfigureAwait(false);

                await _screenshotsDiagnosticsService.DeleteScreenshotsForUserAsync(userId.ToString(), cancellationToken).ConfigureAwait(false);

                await _userDatabase.DeleteAsync(userId, cancellationToken).ConfigureAwait(false);

                // The updater is limited to the "User" scope for this id; each root key is
                // deleted, and the deletions are written only by CommitAsync.
                using (var globalSettings = await _globalAppSettings.GetUpdaterAsync(new[] { new SettingsScope("User", userId.ToString()) }, null, cancellationToken).ConfigureAwait(false))
                {
                    foreach (var key in globalSettings.GetAllRootKeys())
                    {
                        globalSettings.Delete(key, DeleteOptions.None);
                    }
                    await globalSettings.CommitAsync(cancellationToken).ConfigureAwait(false);
                }
            }
        }
    }
}

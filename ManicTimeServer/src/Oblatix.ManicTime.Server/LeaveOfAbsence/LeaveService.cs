/*
 * Applies user-facing rules on top of LeaveDatabase: who may change a leave, and that one user's
 * leaves never overlap in dates. Reads pass straight through, so they inherit the database's
 * tenant filtering. Saving checks authorization, confirms that an update targets an existing leave
 * of the same user, then rejects the save when another leave of that user intersects the range,
 * returning false rather than throwing for these rejections. It also seeds each tenant with the
 * default leave types.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Host;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.Multitenancy;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence
{
    public class LeaveService
    {
        private readonly LeaveDatabase _leaveDatabase;
        private readonly RequestStore _requestStore;
        private readonly IAuthorizer _authorizer;
        private readonly LeaveTypeDatabase _leaveTypeDatabase;
        private readonly TenantScopeFactory _tenantScopeFactory;
        /// <summary>
        /// Static because the service is created per lifetime scope; keyed by user id so concurrent
        /// TrySaveAsync calls for one user are serialised across all scopes.
        /// </summary>
        private static readonly AsyncLockWithKey _updateLockWithKey = new(true);

        /// <summary>The leave types every tenant starts with: name and colour.</summary>
        private static readonly (string Name, string Color)[] DefaultLeaveTypes = [("Vacation", "#2e7d32"), ("Sick leave", "#c62828")];

        public LeaveService(LeaveDatabase leaveDatabase, RequestStore requestStore, IAuthorizer authorizer, LeaveTypeDatabase leaveTypeDatabase, TenantScopeFactory tenantScopeFactory)
        {
            _leaveDatabase = leaveDatabase;
            _requestStore = requestStore;
            _authorizer = authorizer;
            _leaveTypeDatabase = leaveTypeDatabase;
            _tenantScopeFactory = tenantScopeFactory;
        }

        /// <summary>Gives the user's tenant the leave types it does not have yet (without multitenancy one set serves everybody).</summary>
        public async Task CreateLeaveForUser(int userId, CancellationToken cancellationToken = default)
        {
            using (_tenantScopeFactory.Create(userId))
            {
                var leaveTypes = await _leaveTypeDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
                // Only defaults whose name is missing are created, compared by exact
                // case-sensitive name, so a repeat call adds nothing and a renamed default is
                // recreated.
                foreach (var (name, color) in DefaultLeaveTypes.Where(a => leaveTypes.All(c => c.Name != a.Name)))
                {
                    await _leaveTypeDatabase.CreateAsync(userId, name, color, cancellationToken).ConfigureAwait(false);
                }
            }
        }

        public async Task<Leave?> GetAsync(int id, CancellationToken cancellationToken)
        {
            return await _leaveDatabase.GetAsync(id, cancellationToken).ConfigureAwait(false);
        }
        public async Task<Leave[]> GetAllAsync(CancellationToken cancellationToken)
        {
            return await _leaveDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
        }

        public async Task<Leave[]> GetAsync(LeaveQuery query, CancellationToken cancellationToken)
        {
            var leave = await _leaveDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
            
            // Ranges overlap when each starts on or before the other ends, both ends inclusive: a
            // leave from the 3rd to the 5th matches a query from the 5th to the 9th, but not one
            // starting on the 6th.
            return leave.Where(a => (query.UserIds == null || query.UserIds.Contains(a.UserId)) && query.From <= a.To && query.To >= a.From)
                        .ToArray();
        }

        public async Task<bool> TrySaveAsync(Leave leave, CancellationToken cancellationToken)
        {
            // The user lock spans the overlap query and the save, so two concurrent saves for the
            // same user cannot both pass the overlap check.
            using (await _updateLockWithKey.LockAsync(leave.UserId.ToString(), cancellationToken))
            {
                if (_requestStore.User == null)
                {
                    throw new InvalidOperationException("Cannot delete leave");
                }

                // Saving leave for someone other than the caller goes through the EditLeave
                // authorization check; own leave skips it.
                if (leave.UserId != _requestStore.User.UserId)
                {
                    await _authorizer.AssertAuthorizationAsync(Operation.EditLeave, cancellationToken);
                }

                // A timestamp marks an update: the leave must still be visible, otherwise false is
                // returned, and its owner cannot change. A leave without a timestamp is treated as
                // new and skips these checks.
                if (leave.Timestamp != null)
                {
                    var existingLeave = await _leaveDatabase.GetAsync(leave.Id, cancellationToken).ConfigureAwait(false);
                    if (existingLeave == null)
                    {
                        return false;
                    }

                    if (existingLeave.UserId != leave.UserId)
                    {
                        throw new InvalidOperationException("Cannot change user for leave");
                    }
                }
                
                var leaves = await GetAsync(new LeaveQuery(new[] { leave.UserId }, leave.From, leave.To), cancellationToken).ConfigureAwait(false);

                // The leave's own id is excluded so an update does not collide with its stored
                // previous version; any other leave of the same user touching the range rejects
                // the save.
                if (leaves.Any(a => a.Id != leave.Id))
                {
                    return false;
                }

                await _leaveDatabase.SaveAsync(leave, cancellationToken);
                return true;
            }
        }

        public async Task DeleteAsync(int leaveId, CancellationToken cancellationToken)
        {
            var leave = await GetAsync(leaveId, cancellationToken).ConfigureAwait(false);

            // An unknown id, or a leave hidden by the tenant filter, is ignored before any caller
            // check.
            if (leave == null)
            {
                return;
            }

            if (_requestStore.User == null)
            {
                throw new InvalidOperationException("Cannot delete leave");
            }

            if (leave.UserId != _requestStore.User.UserId)
            {
                await _authorizer.AssertAuthorizationAsync(Operation.EditLeave, cancellationToken);
            }
            
            await _leaveDatabase.DeleteAsync(leaveId, cancellationToken);
        }

        public async Task DeleteAllForUserAsync(int userId, CancellationToken cancellationToken)
        {
            // Requires EditTeams, then deletes the user's leaves one at a time; each delete
            // re-reads the record and reapplies the tenant filter, so only leaves visible to the
            // current tenant are removed.
            await _authorizer.AssertAuthorizationAsync(Operation.EditTeams, CancellationToken.None);

            var leaves = await _leaveDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
            var ids = leaves.Where(a => userId == a.UserId).Select(a => a.Id).ToArray();

            foreach (var id in ids)
            {
                await _leaveDatabase.DeleteAsync(id, cancellationToken).ConfigureAwait(false);
            }
        }
    }
}

/*
 * Stores leave records in a cached document database and converts between the stored LeaveDto and
 * the Leave model. Configure must run before anything else, since it builds the store every other
 * method uses. Reads and deletes are narrowed to the current tenant's user when the tenant carries
 * a user id. SaveAsync and DeleteAsync serialise work on one leave id through a keyed lock, and
 * each completed save is published to an observer with the leave before and after the change.
 */
using System;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Profiling;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence
{
    public class LeaveDatabase : IDocumentDatabase
    {
        private readonly DocumentDatabaseWithCachingFactory _documentDatabaseFactory;
        private readonly TenantAccessor _tenantAccessor;
        private readonly IObserver<LeaveSaved> _leaveSavedObserver;

        private Tenant Tenant => _tenantAccessor.Tenant;
        /// <summary>
        /// Assigned only in Configure and never null-checked, so calling any query or write before
        /// Configure fails with a null reference.
        /// </summary>
        private DocumentDatabaseWithCaching<LeaveDto, int, LeaveDto> _documentDatabase;
        /// <summary>
        /// Keyed by the leave id as a string: saves and deletes of different leaves run
        /// concurrently, while two operations on the same leave wait for each other.
        /// </summary>
        private readonly AsyncLockWithKey _updateLock = new(true);

        public LeaveDatabase(DocumentDatabaseWithCachingFactory documentDatabaseFactory, TenantAccessor tenantAccessor, IObserver<LeaveSaved> leaveSavedObserver)
        {
            _documentDatabaseFactory = documentDatabaseFactory;
            _tenantAccessor = tenantAccessor;
            _leaveSavedObserver = leaveSavedObserver;
        }

        public async Task<Leave[]> GetAllAsync(CancellationToken cancellationToken)
        {
            using (Profiler.Task("LeaveDatabase.GetAllAsync"))
            {
                // A null tenant or a tenant without a user id means no filter, so every stored
                // leave is returned.
                var tenant = Tenant?.UserId;

                var all = await _documentDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
                return all
                    .Where(a => !tenant.HasValue || a.UserId == tenant)
                    .Select(a => a.CreateLeave())
                    .ToArray();
            }
        }

        public async Task<Leave?> GetAsync(int id, CancellationToken cancellationToken)
        {
            using (Profiler.Task("LeaveDatabase.GetAsync"))
            {
                var dto = await _documentDatabase.GetSingleAsync(id, cancellationToken).ConfigureAwait(false);
                // A leave owned by another user is reported as missing, exactly like an unknown
                // id.
                if (dto == null || (Tenant?.UserId != null && dto.UserId != Tenant.UserId))
                {
                    return null;
                }

                return dto.CreateLeave();
            }
        }

        public async Task<Leave?> SaveAsync(Leave leave, CancellationToken cancellationToken)
        {
            using (Profiler.Task("LeaveDatabase.SaveAsync"))
            {
                Leave? leaveBefore = null, leaveAfter;
                // The lookup and the write below both happen under the per-id lock, so a
                // concurrent save or delete of the same id cannot slip between them.
                using (await _updateLock.LockAsync(leave.Id.ToString(), cancellationToken).ConfigureAwait(false))
                {
                    var tenant = Tenant?.UserId;

                    var current = await _documentDatabase.GetSingleAsync(leave.Id, cancellationToken)
                        .ConfigureAwait(false);
                    // The stored record's timestamp, not the incoming leave's, picks the path: a
                    // stamped record is updated, while an unknown id or an unstamped record goes
                    // to CreateAsync. A stamped record of another user raises
                    // DBConcurrencyException instead of being overwritten.
                    if (current?.Timestamp != null)
                    {
                        if (current == null || (tenant.HasValue && current.UserId != tenant))
                        {
                            throw new DBConcurrencyException($"Leave {current.Id} not found");
                        }

                        leaveBefore = current.CreateLeave();
                        var updated = await _documentDatabase
                            .UpdateAsync(LeaveDto.Create(leave), cancellationToken).ConfigureAwait(false);
                        leaveAfter = updated?.CreateLeave();
                    }
                    else
                    {
                        var created = await _documentDatabase.CreateAsync(LeaveDto.Create(leave), cancellationToken)
                            .ConfigureAwait(false);
                        leaveAfter = created?.CreateLeave();
                    }
                }

                // Sent after the lock is released. On create leaveBefore stays null; if the store
                // also returned null, both are null and the LeaveSaved constructor throws.
                _leaveSavedObserver.OnNext(new LeaveSaved(leaveBefore, leaveAfter));
                return leaveAfter;
            }
        }

        public async Task DeleteAsync(int id, CancellationToken cancellationToken)
        {
            using (Profiler.Task("LeaveDatabase.DeleteAsync"))
            using (await _updateLock.LockAsync(id.ToString(), cancellationToken).ConfigureAwait(false))
            {
                var dto = await _documentDatabase.GetSingleAsync(id, cancellationToken).ConfigureAwait(false);

                // An unknown id or another user's leave is skipped without any error.
                if (dto != null && (Tenant?.UserId == null || dto.UserId == Tenant.UserId))
                {
                    await _documentDatabase.DeleteAsync(dto, cancellationToken).ConfigureAwait(false);
                }
            }
        }

        public void Configure()
        {
            // UserId and Timestamp are left out of the serialized body and kept in the document's
            // owner and timestamp metadata; the next timestamp is computed by parsing the current
            // one and advancing its sequence.
            var documentConfiguration = DocumentConfiguration.Create<LeaveDto>()
                .SetDocumentType("Leave")
                .SetId(p => p.Id, false)
                .SetComputedOwner(a => a.UserId.ToString())
                .DoNotSerialize(u => u.UserId)
                .SetComputedTimestamp(a => a.Timestamp, a => RandomSequence.Parse(a).Next().Format())
                .SetUpdatedUtcTime(e => e.UpdatedUtcTime, shouldUpdate: false)
                .DoNotSerialize(e => e.Timestamp)
                .SetUpdateDocumentMetadata((a, c) =>
                {
                    // Restores id, owner and timestamp from the document metadata, because the
                    // body alone no longer carries UserId or Timestamp.
                    a.Id = Convert.ToInt32(c.Id);
                    a.UserId = Convert.ToInt32(c.Owner);
                    a.Timestamp = c.Timestamp;
                    a.UpdatedUtcTime = a.UpdatedUtcTime;
                    return a;
                });

            // The dto serves as both document and result, so the conversions are identities; ids
            // pass through Int32 and string, and cached entries expire after five minutes.
            _documentDatabase =
                _documentDatabaseFactory.Create(DocumentDatabaseWithCachingConfiguration.Create<LeaveDto, int, LeaveDto>
                (
                    configuration: documentConfiguration,
                    convertToDocument: a => a,
                    convertId: Convert.ToInt32,
                    convertResultFromDocument: a => a,
                    convertIdFrom: Convert.ToString,
                    idFromResult: a => a.Id,
                    timestampFromResult: a => RandomSequence.Parse(a.Timestamp),
                    updatedUtcTimeFromResult: a => a.UpdatedUtcTime,
                    cacheExpireAfter: TimeSpan.FromMinutes(5)));
        }
    }
}

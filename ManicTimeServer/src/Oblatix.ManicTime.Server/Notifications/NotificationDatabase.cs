/*
 * Stores notifications as documents through a caching document database, which
 * IDocumentDatabase.Configure builds and which must run before any other method. Reads are limited
 * to the current tenant's UserId when one is set; a null UserId sees every user's notifications.
 * SaveAsync and DeleteAsync share one async lock: each reads the current documents, checks
 * ownership, then runs a single batch. After the lock is released, they publish a
 * NotificationsSaved of before and after pairs to the observer.
 */
using System.Data;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.Invoicing;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Multitenancy;

namespace Oblatix.ManicTime.Server.Notifications;

public class NotificationDatabase : IDocumentDatabase
{
    private readonly DocumentDatabaseWithCachingFactory _documentDatabaseFactory;
    private readonly TenantAccessor _tenantAccessor;
    private readonly IObserver<NotificationsSaved> _notificationsSavedObserver;

    /// <summary>
    /// Stays null until Configure assigns it, so any earlier call throws a NullReferenceException.
    /// </summary>
    private DocumentDatabaseWithCaching<NotificationDto, int, NotificationDto> _documentDatabase = null!;

    /// <summary>
    /// Read again on every access; a null UserId on the tenant means no per-user restriction.
    /// </summary>
    private Tenant Tenant => _tenantAccessor.Tenant;
    /// <summary>
    /// Serializes saves and deletes within this instance, which NotificationModule registers as a
    /// single instance.
    /// </summary>
    private readonly AsyncLock _updateLock = new();

    public NotificationDatabase(
        DocumentDatabaseWithCachingFactory documentDatabaseFactory,
        TenantAccessor tenantAccessor,
        IObserver<NotificationsSaved> notificationsSavedObserver)
    {
        _documentDatabaseFactory = documentDatabaseFactory;
        _tenantAccessor = tenantAccessor;
        _notificationsSavedObserver = notificationsSavedObserver;
    }

    public async Task<Notification[]> GetAllAsync(CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task("NotificationDocumentDatabase.GetAll");

        var tenantId = Tenant.UserId;
        var notifications = await _documentDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
        // All documents are loaded, then filtered in memory by owner.
        return notifications
            .Where(a => tenantId == null || a.UserId == tenantId)
            .Select(a => a.CreateNotification())
            .ToArray();
    }

    public async Task<Notification> GetAsync(int id, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task("NotificationDocumentDatabase.Get");

        var notification = await _documentDatabase.GetSingleAsync(id, cancellationToken).ConfigureAwait(false);
        // Returns null both for a missing id and for another user's notification, so callers
        // cannot tell the two cases apart.
        if (notification == null || (Tenant.UserId != null && notification.UserId != Tenant.UserId)) return null!;
        return notification.CreateNotification();
    }

    public async Task<Notification[]> SaveAsync(Notification[] notifications, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task("NotificationDocumentDatabase.Save");

        Notification[] result;
        var notificationsBefore = new Dictionary<int, Notification>();
        using (await _updateLock.LockAsync(cancellationToken).ConfigureAwait(false))
        {
            var tenantId = Tenant.UserId;
            var batchCommands = new List<DocumentDatabaseBatchCommand<NotificationDto>>();

            // Notifications with a Timestamp have been stored before and are updates. Two of them
            // with the same Id make ToDictionary throw.
            var notificationsToUpdate = notifications
                .Where(a => a.Timestamp != null)
                .ToDictionary(a => a.Id);

            var notificationDto = await _documentDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
            // Keeps the stored state of every notification being updated, both for the checks
            // below and for the before side of the published event.
            notificationsBefore = notificationDto
                .Where(a => notificationsToUpdate.ContainsKey(a.Id))
                .ToDictionary(a => a.Id, a => a.CreateNotification());

            foreach (var notification in notifications)
            {
                // Any notification for another user aborts the whole save, and nothing is written
                // because the batch runs only after this loop.
                if (tenantId != null && notification.UserId != tenantId)
                {
                    throw new InvalidOperationException("Invalid user ID");
                }

                if (notification.Timestamp == null)
                {
                    batchCommands.Add(DocumentDatabaseBatchCommand.Create(NotificationDto.Create(notification)));
                }
                else
                {
                    // A document that is gone, or that belongs to another user, is reported as a
                    // concurrency failure rather than as an ownership error.
                    if (!notificationsBefore.TryGetValue(notification.Id, out var notificationBefore) ||
                        tenantId != null && notificationBefore.UserId != tenantId)
                    {
                        throw new DBConcurrencyException($"Notification {notification.Id} not found");
                    }

                    if (notificationBefore.UserId != notification.UserId)
                    {
                        throw new InvalidOperationException("Cannot change notification user");
                    }

                    batchCommands.Add(DocumentDatabaseBatchCommand.Update(NotificationDto.Create(notification)));
                }
            }

            // The returned notifications come from the batch result, not from the inputs.
            result = (await _documentDatabase.ExecuteBatchAsync(batchCommands.ToArray(), cancellationToken).ConfigureAwait(false))
                .Select(a => a.CreateNotification()).ToArray();
        }

        // Created notifications have no entry in notificationsBefore, so their before value is
        // null.
        var notificationsSaved = result
            .Select(a => new NotificationSaved(notificationsBefore.GetValueOrDefault(a.Id), a))
            .ToArray();

        // Raised outside the lock, so observers run without blocking other saves.
        _notificationsSavedObserver.OnNext(new NotificationsSaved(notificationsSaved));

        return result;
    }

    public async Task DeleteAsync(int[] ids, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task("NotificationDocumentDatabase.Delete");

        NotificationDto[] notificationsBefore;
        using (await _updateLock.LockAsync(cancellationToken).ConfigureAwait(false))
        {
            var tenantId = Tenant.UserId;
            var notificationDto = await _documentDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
            var documentsBefore = notificationDto.ToDictionary(a => a.Id);
            // Duplicate ids delete once, and unknown ids or ids owned by other users are skipped
            // silently. For example, ids [3, 3, 9] with no document 9 produce one delete, for 3.
            notificationsBefore = ids
                .Distinct()
                .Select(a => documentsBefore.GetValueOrDefault(a))
                .Where(a => a != null && (tenantId == null || a.UserId == tenantId))
                .ToArray();
            var batchCommands = notificationsBefore.Select(DocumentDatabaseBatchCommand.Delete).ToArray();
            await _documentDatabase.ExecuteBatchAsync(batchCommands, cancellationToken).ConfigureAwait(false);
        }

        // Each deleted notification is reported with a null after value.
        _notificationsSavedObserver.OnNext(new NotificationsSaved(
            notificationsBefore
                .Select(a => new NotificationSaved(a.CreateNotification(), null))
                .ToArray()));
    }

    void IDocumentDatabase.Configure()
    {
        // UserId becomes the document owner and Timestamp is computed, so neither is serialized
        // into the body. SetUpdateDocumentMetadata copies them back from the metadata whenever a
        // document is read.
        var documentConfiguration = DocumentConfiguration.Create<NotificationDto>()
            .SetDocumentType("Notification")
            .SetId(u => u.Id)
            .SetComputedOwner(a => a.UserId.ToString())
            .SetComputedKey(a => GetHashedNotificationKeyAsKey(a.Key, a.UserId))
            .DoNotSerialize(u => u.UserId)
            .SetComputedTimestamp(a => a.Timestamp, a => RandomSequence.Parse(a).Next().Format())
            .SetUpdatedUtcTime(t => t.UpdatedUtcTime)
            .DoNotSerialize(t => t.Timestamp)
            .SetUpdateDocumentMetadata((a, c) =>
            {
                a.Id = Convert.ToInt32(c.Id);
                // Reverses the owner string set by SetComputedOwner.
                a.UserId = Convert.ToInt32(c.Owner);
                a.Timestamp = c.Timestamp;
                a.UpdatedUtcTime = c.UpdatedUtcTime;
                return a;
            });

        // Cached entries expire after five minutes.
        _documentDatabase = _documentDatabaseFactory.Create(DocumentDatabaseWithCachingConfiguration.Create(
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

    /// <summary>
    /// Delegates to NotificationKey; it does no hashing of its own.
    /// </summary>
    private string GetHashedNotificationKeyAsKey(string key, int userId)
    {
        return NotificationKey.Format(userId, key);
    }
}

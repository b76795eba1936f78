/*
 * Manages per-user notifications stored in NotificationDatabase: reading, deleting, marking as
 * read, creating or updating by user and key, and trimming old entries. Every operation loads all
 * notifications and filters them in memory. CreateAsync resolves the recipients through the user
 * database, the authorizer for system notifications and the current tenant's user. For each
 * recipient it then updates the notification with the same user and key, or creates a new one.
 * DeleteOldNotificationsAsync runs inside the scope from TenantScopeFactory.CreateAll.
 */
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Notifications;

public class NotificationService
{
    private readonly NotificationDatabase _notificationDatabase;
    private readonly IUserDatabase _userDatabase;
    private readonly IAuthorizer _authorizer;
    private readonly TenantAccessor _tenantAccessor;
    private readonly TenantScopeFactory _tenantScopeFactory;
    /// <summary>
    /// DeleteOldNotificationsAsync removes notifications created earlier than now minus this age.
    /// </summary>
    private static readonly TimeSpan MaxNotificationAge = TimeSpan.FromDays(30);
    /// <summary>
    /// Limit on how many notifications each user keeps after the age filter.
    /// </summary>
    private const int MaxUserNotificationsCount = 100;

    private Tenant Tenant => _tenantAccessor.Tenant;

    public NotificationService(
        NotificationDatabase notificationDatabase,
        IUserDatabase userDatabase,
        IAuthorizer authorizer,
        TenantAccessor tenantAccessor,
        TenantScopeFactory tenantScopeFactory)
    {
        _notificationDatabase = notificationDatabase;
        _userDatabase = userDatabase;
        _authorizer = authorizer;
        _tenantAccessor = tenantAccessor;
        _tenantScopeFactory = tenantScopeFactory;
    }

    /// <summary>
    /// Loads every stored notification and keeps those whose UserId matches, so an unknown id gives
    /// an empty array.
    /// </summary>
    public async Task<Notification[]> GetAllForUserAsync(int userId, CancellationToken cancellationToken)
    {
        var allNotifications = await _notificationDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);

        return allNotifications
            .Where(a => a.UserId == userId)
            .ToArray();
    }

    /// <summary>
    /// Gathers the ids of the user's notifications and passes them to DeleteAsync in one call, even
    /// when the array is empty.
    /// </summary>
    public async Task DeleteAllForUser(int userId, CancellationToken cancellationToken)
    {
        var userNotifications = await GetAllForUserAsync(userId, cancellationToken).ConfigureAwait(false);

        var notificationIds = userNotifications
            .Where(a => a.UserId == userId)
            .Select(a => a.Id)
            .ToArray();

        await _notificationDatabase
            .DeleteAsync(notificationIds, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// True when any stored notification, for any user, has this key.
    /// </summary>
    public async Task<bool> NotificationExistsAsync(string notificationKey, CancellationToken cancellationToken)
    {
        var allNotifications = await _notificationDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);

        return allNotifications
            .Any(a => a.Key == notificationKey);
    }

    public async Task DeleteOldNotificationsAsync(CancellationToken cancellationToken)
    {
        using (_tenantScopeFactory.CreateAll())
        {
            var keepNotificationMinUtcTime = Clock.DateTimeUtcNow().Subtract(MaxNotificationAge);
            var notifications = await _notificationDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);

            // For each user, drops entries older than the cutoff, sorts the rest newest first and
            // keeps at most 100. For example, a user with 150 recent and 20 older notifications
            // keeps the newest 100 and loses 70.
            var notificationIdsToKeep = notifications
                .GroupBy(a => a.UserId)
                .SelectMany(a =>
                    a.Where(c => c.CreatedUtcTime >= keepNotificationMinUtcTime)
                        .OrderByDescending(d => d.CreatedUtcTime)
                        .Take(MaxUserNotificationsCount))
                .Select(a => a.Id)
                .ToHashSet();

            // Every notification outside the keep set is deleted, and the delete call is skipped
            // when nothing qualifies.
            var notificationIdsToRemove = notifications
                .Select(a => a.Id)
                .Where(a => !notificationIdsToKeep.Contains(a))
                .ToArray();

            if (notificationIdsToRemove.Any())
            {
                await _notificationDatabase.DeleteAsync(notificationIdsToRemove, cancellationToken).ConfigureAwait(false);
            }
        }
    }

    public async Task MarkAsReadForUser(int userId, int[] notificationIds, CancellationToken cancellationToken)
    {
        // An empty id list returns before any database read.
        if (notificationIds.Length == 0)
        {
            return;
        }

        var notificationIdsHashSet = notificationIds.ToHashSet();

        var userNotifications = await GetAllForUserAsync(userId, cancellationToken).ConfigureAwait(false);

        // Only ids that belong to this user are changed, so ids of other users are ignored. Each
        // match is copied with IsNew cleared, and the result is saved even if nothing matched.
        var userNotificationsToChange = userNotifications
            .Where(a => notificationIdsHashSet.Any(c => c == a.Id))
            .Select(a => a with { IsNew = false })
            .ToArray();

        await _notificationDatabase
            .SaveAsync(userNotificationsToChange, cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task CreateAsync(CreateNotification createNotification, CancellationToken cancellationToken)
    {
        // Resolves the recipients first; with no recipients, nothing is read or saved.
        var userIds = await GetUserIdsAsync(createNotification.UserId, createNotification.IsSystem, cancellationToken)
            .ConfigureAwait(false);

        if (!userIds.Any())
        {
            return;
        }

        var existingNotifications = await _notificationDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);

        // Keyed by user and notification key; ToDictionary throws if two stored notifications
        // share both.
        var existingNotificationsDictionary =
            existingNotifications.ToDictionary(a => (a.UserId, a.Key));

        var notifications = userIds
            .Select(a =>
            {
                // An existing match is updated through Update; otherwise CreateNew builds a new
                // notification for that user.
                var existingNotification = existingNotificationsDictionary.GetValueOrDefault((a, createNotification.Key));

                return CreateNotificationToSave(a, createNotification, existingNotification);
            })
            .ToArray();

        if (notifications.Any())
        {
            await _notificationDatabase.SaveAsync(notifications.ToArray(), cancellationToken).ConfigureAwait(false);
        }
    }

    private Notification CreateNotificationToSave(int userId, CreateNotification createNotification, Notification? existingNotification)
    {
        if (existingNotification != null)
        {
            return existingNotification.Update(
                createNotification.Type,
                createNotification.ContentTranslationKey,
                createNotification.Url,
                createNotification.TranslationValues);
        }

        return Notification.CreateNew(
            userId,
            createNotification.Key,
            createNotification.Type,
            createNotification.ContentTranslationKey,
            createNotification.Url,
            createNotification.TranslationValues);
    }

    /// <summary>
    /// Narrows the users step by step. A given userId limits them to that user, isSystem keeps only
    /// users authorized for ViewSystemNotifications on the server, and a tenant UserId limits them
    /// to that user. For example, a null userId, isSystem true and tenant user 7 give [7] if user 7
    /// is authorized, and an empty array otherwise.
    /// </summary>
    private async Task<int[]> GetUserIdsAsync(int? userId, bool isSystem, CancellationToken cancellationToken)
    {
        var query = UserDatabaseQuery.All;

        if (userId.HasValue)
        {
            query = query.WithUserIds(userId.Value);
        }

        var users = await _userDatabase.GetAsync(query, cancellationToken).ConfigureAwait(false);

        if (isSystem)
        {
            users = await _authorizer
                .GetAuthorizedUsersAsync(ResourceKey.Server, Operation.ViewSystemNotifications, users, cancellationToken)
                .ConfigureAwait(false);
        }

        if (Tenant.UserId != null)
        {
            users = users
                .Where(a => a.UserId == Tenant.UserId.Value)
                .ToArray();
        }

        return users
            .Select(a => a.UserId)
            .ToArray();
    }
}

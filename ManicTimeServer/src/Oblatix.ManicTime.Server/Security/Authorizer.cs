/*
 * Answers permission questions for the request's user: whether an operation is allowed on a
 * resource, which operations are allowed, and which resource ids or users qualify for an
 * operation. Per-user operation maps come from the shared AuthorizerCache, which is refreshed when
 * older than one minute. Demo sessions are the exception and get a single server-level entry built
 * from a fixed server role. The request user's map is built once under an async lock and then
 * reused by every later check on this instance. When the request store has no user,
 * IsAuthorizedAsync and the Assert variants allow every operation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Data.Dao;
using Oblatix.ManicTime.Server.Host;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Security;

public class Authorizer : IAuthorizer
{
    private readonly RequestStore _requestStore;
    private readonly AuthorizerCache _authorizerCache;
    private readonly AsyncLock asyncLock = new AsyncLock();
    /// <summary>
    /// Built lazily by GetAuthorizedOperationsDicAsync and never reset, so cache refreshes after
    /// the first lookup don't change what this instance reports for the request user.
    /// </summary>
    private Dictionary<ResourceKey, HashSet<Operation>> _authorizedOperations;

    public Authorizer(RequestStore requestStore, AuthorizerCache authorizerCache)
    {
        _requestStore = requestStore;
        _authorizerCache = authorizerCache;
    }

    public async Task<bool> IsAuthorizedAsync(Operation operation, CancellationToken cancellationToken)
    {
        return await IsAuthorizedAsync(ResourceKey.Server, operation, cancellationToken).ConfigureAwait(false);
    }

    public async Task<bool> IsAuthorizedAsync(ResourceKey resourceKey, Operation operation, CancellationToken cancellationToken)
    {
        // The null check short-circuits, so with no user the map is never built; otherwise a
        // resource key missing from the map gives the empty set and therefore false.
        return _requestStore.User == null || (await GetAuthorizedOperationsHashSetAsync(resourceKey, cancellationToken).ConfigureAwait(false)).Contains(operation);
    }

    public async Task AssertAuthorizationAsync(Operation operation, CancellationToken cancellationToken)
    {
        await AssertAuthorizationAsync(ResourceKey.Server, operation, cancellationToken).ConfigureAwait(false);
    }

    public async Task AssertAuthorizationAsync(ResourceKey resourceKey, Operation operation, CancellationToken cancellationToken)
    {
        var isAuthorized = await IsAuthorizedAsync(resourceKey, operation, cancellationToken).ConfigureAwait(false);

        if (!isAuthorized)
        {
            throw new System.Security.SecurityException($"Unauthorized operation: {operation}");
        }
    }

    public async Task<Operation[]> GetAuthorizedOperationsAsync(CancellationToken cancellationToken)
    {
        return await GetAuthorizedOperationsAsync(ResourceKey.Server, cancellationToken).ConfigureAwait(false);
    }

    public async Task<Operation[]> GetAuthorizedOperationsAsync(ResourceKey resourceKey, CancellationToken cancellationToken)
    {
        // The array follows HashSet enumeration order, which is not a defined order.
        return (await GetAuthorizedOperationsHashSetAsync(resourceKey, cancellationToken).ConfigureAwait(false)).ToArray();
    }

    public async Task<string[]> GetAuthorizedResourceIdsAsync(ResourceType resourceType, Operation operation,
        CancellationToken cancellationToken)
    {
        using (Profiler.Task("Authorizer.GetAuthorizedResourceIds"))
        {
            await _authorizerCache.RefreshIfStaleAsync(AuthorizerCacheMaxAge, cancellationToken).ConfigureAwait(false);
            // Unlike the checks above, this bypasses the per-instance map and reads the freshly
            // refreshed cache on every call, keyed by user id plus the archived flag.
            return _authorizerCache.GetAuthorizedResourceIds(_requestStore.User.UserId, _requestStore.User.ActiveStatus == ActiveStatuses.Archived, resourceType, operation);
        }
    }

    public async Task<ServerUser[]> GetAuthorizedUsersAsync(ResourceKey resourceKey, Operation operation, ServerUser[] users, CancellationToken cancellationToken)
    {
        using (Profiler.Task("Authorizer.GetAuthorizedUserIds"))
        {
            // Empty input is returned as-is without refreshing the cache.
            if (!users.Any())
            {
                return users;
            }

            await _authorizerCache.RefreshIfStaleAsync(AuthorizerCacheMaxAge, cancellationToken).ConfigureAwait(false);
            // Each user is checked against their own cache entry, not the request user's; a user
            // with no entry for resourceKey is dropped. Example: of three users, if only one has
            // the operation on resourceKey, a one-element array results.
            return users
                .Where(a => _authorizerCache.GetAuthorizedOperations(a.UserId, a.ActiveStatus == ActiveStatuses.Archived)
                    .TryGetValue(resourceKey, out HashSet<Operation> operations) && operations.Contains(operation)).ToArray();
        }
    }

    /// <summary>
    /// Shared empty set for resource keys absent from a map; it is handed out as IReadOnlySet.
    /// </summary>
    private static readonly HashSet<Operation> NoAuthorizedOperations = new HashSet<Operation>();
    /// <summary>
    /// Cache data older than one minute is reloaded before a lookup.
    /// </summary>
    private static readonly TimeSpan AuthorizerCacheMaxAge = TimeSpan.FromMinutes(1);

    private async Task<Dictionary<ResourceKey, HashSet<Operation>>> DoGetAuthorizedOperationsAsync(RequestStore requestStore, CancellationToken cancellationToken)
    {
        using (Profiler.Task("Authorizer.DoGetAuthorizedOperations"))
        {
            // A null IsDemoAdmin marks a non-demo request, whose permissions come from the cache.
            if (requestStore.IsDemoAdmin == null)
            {
                await _authorizerCache.RefreshIfStaleAsync(AuthorizerCacheMaxAge, cancellationToken).ConfigureAwait(false);
                return _authorizerCache.GetAuthorizedOperations(requestStore.User.UserId,
                    requestStore.User.ActiveStatus == ActiveStatuses.Archived);
            }
            else
            {
                // IsDemoAdmin true gives Administrator; false with DemoUserRole Admin gives
                // AnonymousAdmin; any other false gives AnonymousRegular.
                var roleId = requestStore.IsDemoAdmin == true ? ServerRole.Administrator.ServerRoleId : requestStore.DemoUserRole == DemoUserRoles.Admin ? ServerRole.AnonymousAdmin.ServerRoleId : ServerRole.AnonymousRegular.ServerRoleId;
                var serverRole = ServerRole.Get(roleId);
                // The demo map has only a ResourceKey.Server entry, so every other resource key
                // resolves to no operations; archived users get the role's
                // PermissionsWhenMemberArchived instead of Permissions.
                return new Dictionary<ResourceKey, HashSet<Operation>>
                {
                    { ResourceKey.Server, requestStore.User.ActiveStatus == ActiveStatuses.Archived ? serverRole.PermissionsWhenMemberArchived.ToHashSet() : serverRole.Permissions.ToHashSet() }
                };
            }
        }
    }

    private async Task<Dictionary<ResourceKey, HashSet<Operation>>> GetAuthorizedOperationsDicAsync(CancellationToken cancellationToken)
    {
        // The unlocked check skips the lock once the map exists; the second check inside the lock
        // stops concurrent first callers from building it twice.
        if (_authorizedOperations == null)
        {
            using (await asyncLock.LockAsync(cancellationToken).ConfigureAwait(false))
            {
                // ReSharper disable once InvertIf
                if (_authorizedOperations == null)
                {
                    _authorizedOperations = await DoGetAuthorizedOperationsAsync(_requestStore, cancellationToken).ConfigureAwait(false);
                }
            }
        }

        return _authorizedOperations;
    }

    private async Task<IReadOnlySet<Operation>> GetAuthorizedOperationsHashSetAsync(
        ResourceKey resourceKey,
        CancellationToken cancellationToken)
    {
        var authorizedOperationsForAllResources = await GetAuthorizedOperationsDicAsync(cancellationToken).ConfigureAwait(false);
        // A missing key yields null from GetValueOrDefault, replaced by the shared empty set so
        // callers never see null.
        return authorizedOperationsForAllResources.GetValueOrDefault(resourceKey) ?? NoAuthorizedOperations;
    }
}

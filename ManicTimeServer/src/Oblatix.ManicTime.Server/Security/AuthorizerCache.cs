/*
 * Caches, for each member and archived flag, which operations that member may perform on which
 * resources, built from server role memberships and a default server role taken from global
 * settings. RefreshIfStaleAsync rebuilds every map under an async lock when the stopwatch is null
 * or older than maxAge, while the two getters read the maps without locking. Each getter falls
 * back to the default role, which grants operations only on the server resource. Changing the
 * default role id or updating role members just nulls the stopwatch, so the next refresh rebuilds;
 * the getters need a refresh or EnableCacheAsync to have run first.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.Profiling;

namespace Oblatix.ManicTime.Server.Security;

public class AuthorizerCache: IDisposable, ICacheThingsAsync
{
   /// <summary>
   /// Shared empty result returned by GetAuthorizedResourceIds when neither the member nor the
   /// default role grants anything.
   /// </summary>
   private static readonly string[] NoAuthorizedResourceIds = [];

   private readonly ServerRoleDatabase _serverRoleDatabase;
   private readonly GlobalAppSettings _globalAppSettings;
   private readonly IObservable<ServerRoleMembersUpdated> _serverRoleMembersUpdatedObservable;
   private readonly AsyncLock _refreshLock = new();

   private bool _cacheEnabled = true;
   /// <summary>
   /// After a refresh, every inner map holds a server entry, either from an explicit server role or
   /// from the default role.
   /// </summary>
   private Dictionary<(int memberId, bool), Dictionary<ResourceKey, HashSet<Operation>>> _authorizedOperationsByMemberId;
   /// <summary>
   /// Flattened form of the member maps: for each member, archived flag, resource type and
   /// operation, the distinct resource ids that grant it.
   /// </summary>
   private Dictionary<(int memberId, bool isMemberArchived, ResourceType resourceType, Operation operation), string[]> _authorizedResourceIds;
   private Dictionary<(bool isMemberArchived, ResourceType resourceType, Operation operation), string[]> _defaultAuthorizedResourceIds;
   /// <summary>
   /// Null means stale; it is cleared by invalidation and by EnableCacheAsync, and restarted only
   /// at the end of a full rebuild.
   /// </summary>
   private Stopwatch? _timeSinceLastFullUpdate;
   private Dictionary<ResourceKey, HashSet<Operation>>? _defaultAuthorizedOperations;
   private Dictionary<ResourceKey, HashSet<Operation>>? _defaultAuthorizedOperationsWhenMemberArchived;
   private IDisposable? _serverSettingsChangedSubscription;
   private IDisposable? _serverRoleMembersUpdatedSubscription;
   private int _defaultRoleId;

   public AuthorizerCache(ServerRoleDatabase serverRoleDatabase,
                          GlobalAppSettings globalAppSettings,
                          IObservable<ServerRoleMembersUpdated> serverRoleMembersUpdatedObservable)
   {
      _serverRoleDatabase = serverRoleDatabase;
      _globalAppSettings = globalAppSettings;
      // The settings subscription starts here, but the role-member subscription is deferred to the
      // first refresh.
      _serverSettingsChangedSubscription = _globalAppSettings.SafeSubscribe(OnServerSettingsChanged);
      _serverRoleMembersUpdatedObservable = serverRoleMembersUpdatedObservable;
   }

   /// <summary>
   /// With the cache disabled, both freshness checks are skipped, so every call rebuilds all maps.
   /// </summary>
   public async Task RefreshIfStaleAsync(TimeSpan maxAge, CancellationToken cancellationToken = default)
   {
      if (_cacheEnabled)
      {
         var lastUpdate = _timeSinceLastFullUpdate;
         if (lastUpdate is not null && lastUpdate.Elapsed < maxAge)
            return;
      }
      using var _ = Profiler.Task("AuthorizerCache.RefreshIfStale");
      using var __ = await _refreshLock.LockAsync(cancellationToken).ConfigureAwait(false);

      // Checked again under the lock because another caller may have finished a rebuild while this
      // one was waiting.
      if (_cacheEnabled)
      {
         var lastUpdate = _timeSinceLastFullUpdate;
         if (lastUpdate is not null && lastUpdate.Elapsed < maxAge)
            return;
      }

      // Subscribes at most once, since ??= runs under the lock.
      _serverRoleMembersUpdatedSubscription ??= _serverRoleMembersUpdatedObservable.Subscribe(OnServerRoleMembersUpdated);

      var defaultRole = ServerRole.Get(_globalAppSettings.GetSnapshot().GetPermissionsDefaultServerRoleId());
      var defaultAllowed = defaultRole.Permissions.ToHashSet();
      _defaultAuthorizedOperations = new()
                                    {
                                       { ResourceKey.Server, defaultAllowed }
                                    };
      var defaultAllowedWhenArchived = defaultRole.PermissionsWhenMemberArchived.ToHashSet();
      _defaultAuthorizedOperationsWhenMemberArchived = new()
                                                      {
                                                         { ResourceKey.Server, defaultAllowedWhenArchived }
                                                      };
      // Example: a default role with Permissions [Read] and no archived permissions gives one
      // entry, (false, server type, Read) mapped to the server id. A repeated operation within one
      // list would make ToDictionary throw.
      _defaultAuthorizedResourceIds = defaultRole.Permissions
                                                 .Select(a => new
                                                             {
                                                                Key = (isMemberArchived: false, ResourceKey.Server.Type, a),
                                                                Value = new[] { ResourceKey.Server.Id }
                                                             })
                                                 .Concat(defaultRole.PermissionsWhenMemberArchived
                                                                    .Select(a => new
                                                                                {
                                                                                   Key = (isMemberArchived: true, ResourceKey.Server.Type, a),
                                                                                   Value = new[] { ResourceKey.Server.Id }
                                                                                })).ToDictionary(a => a.Key, a => a.Value);

      var roleMembers = await _serverRoleDatabase.GetServerRoleMembersAsync(cancellationToken).ConfigureAwait(false);
      var authorizedOperationsByMemberId = new Dictionary<(int memberId, bool isMemberArchived), Dictionary<ResourceKey, HashSet<Operation>>>();
      // Groups memberships by member, then by resource, and takes the union of permissions across
      // every role the member holds on that resource. Example: member 5 with role A (Read) and
      // role B (Read, Write) on project P gets P mapped to {Read, Write}.
      foreach (var roleMemberGroup in roleMembers
                                     .Select(a => new
                                                 {
                                                    a.MemberId,
                                                    Role = ServerRole.Get(a.ResourceRoleKey.RoleId),
                                                    a.ResourceRoleKey.ResourceKey
                                                 })
                                     .GroupBy(a => a.MemberId)
                                     .Select(a => new
                                                 {
                                                    a.Key,
                                                    ResourceKeys = a.GroupBy(a => a.ResourceKey)
                                                 }))
      {
         var allowed = roleMemberGroup.ResourceKeys
                                       .ToDictionary(a => a.Key,
                                                     a => a
                                                         .SelectMany(a => a.Role.Permissions)
                                                         .ToHashSet());
         authorizedOperationsByMemberId.Add((roleMemberGroup.Key, false), allowed);
         var whenMemberArchived = roleMemberGroup.ResourceKeys
                                                 .ToDictionary(a => a.Key,
                                                               a => a
                                                                   .SelectMany(a => a.Role.PermissionsWhenMemberArchived)
                                                                   .ToHashSet());
         authorizedOperationsByMemberId.Add((roleMemberGroup.Key, true), whenMemberArchived);
      }
      // Members without an explicit server role get the default role's server permissions; the
      // same HashSet instances are shared with the default maps.
      foreach (var pair in authorizedOperationsByMemberId)
      {
         // Add server
         if (!pair.Value.ContainsKey(ResourceKey.Server))
            pair.Value.Add(ResourceKey.Server, pair.Key.isMemberArchived ? defaultAllowedWhenArchived : defaultAllowed);
      }
      // The new map is assigned only once complete, so lock-free readers see either the old map or
      // the new one.
      _authorizedOperationsByMemberId = authorizedOperationsByMemberId;

      _authorizedResourceIds = GetGroupedOperations(roleMembers, a => ServerRole.Get(a.ResourceRoleKey.RoleId).Permissions, false)
                              .Concat(GetGroupedOperations(roleMembers, a => ServerRole.Get(a.ResourceRoleKey.RoleId).PermissionsWhenMemberArchived, true)).ToDictionary(a => a.Key, a => a.ResourceIds);
      // Started last so the cache counts as fresh only after every map is in place.
      _timeSinceLastFullUpdate = Stopwatch.StartNew();
   }

   /// <summary>
   /// A member with no role memberships gets the default map that matches the archived flag.
   /// </summary>
   public Dictionary<ResourceKey, HashSet<Operation>> GetAuthorizedOperations(int memberId, bool isMemberArchived) =>
                                                                                                                  _authorizedOperationsByMemberId.GetValueOrDefault((memberId, isMemberArchived)) ??
                                                                                                                  (isMemberArchived ? _defaultAuthorizedOperationsWhenMemberArchived : _defaultAuthorizedOperations)!;

   /// <summary>
   /// Falls back from the member's own entry to the default role's entry and then to an empty
   /// array. Example: member 5 with Read on projects P and Q gets ["P", "Q"] for that type and
   /// Read.
   /// </summary>
   public string[] GetAuthorizedResourceIds(int memberId, bool isMemberArchived, ResourceType resourceType, Operation operation) =>
      _authorizedResourceIds.GetValueOrDefault((memberId, isMemberArchived, resourceType, operation)) ??
      _defaultAuthorizedResourceIds.GetValueOrDefault((isMemberArchived, resourceType, operation)) ??
      NoAuthorizedResourceIds;

   public void Dispose()
   {
      _serverSettingsChangedSubscription?.Dispose();
      _serverRoleMembersUpdatedSubscription?.Dispose();
      _refreshLock?.Dispose();
   }

   public async Task EnableCacheAsync(bool enabled, CancellationToken cancellationToken)
   {
      // Takes the lock so this cannot interleave with a rebuild; the default maps are kept while
      // the member maps are emptied.
      using var _ = await _refreshLock.LockAsync(cancellationToken).ConfigureAwait(false);
      _cacheEnabled = enabled;
      _authorizedOperationsByMemberId = [];
      _authorizedResourceIds = [];
      _timeSinceLastFullUpdate = null;
   }

   /// <summary>
   /// Example: member 5 holding a role with Read on project P and on project Q yields ((5, flag,
   /// project type, Read), ["P", "Q"]); Distinct removes ids repeated by several roles.
   /// </summary>
   private IEnumerable<((int memberId, bool isMemberArchived, ResourceType resourceType, Operation operation) Key, string[] ResourceIds)> GetGroupedOperations(ServerRoleMember[] roleMembers,
      Func<ServerRoleMember, Operation[]> getOperations,
      bool isMemberArchived)
   {
      return roleMembers
            .SelectMany(b => getOperations(b), (c, operation) => (RoleMember: c, operation))
            .GroupBy(c => (c.RoleMember.MemberId, isMemberArchived, c.RoleMember.ResourceRoleKey.ResourceKey.Type, c.operation))
            .Select(a => (a.Key, a.Select(a => a.RoleMember.ResourceRoleKey.ResourceKey.Id).Distinct().ToArray()));
   }

   private void OnServerSettingsChanged(IGlobalAppSettingsSnapshot snapshot)
   {
      // Other settings changes are ignored; only a different default role id invalidates the
      // cache.
      if (snapshot.GetPermissionsDefaultServerRoleId() != _defaultRoleId)
      {
         _defaultRoleId = snapshot.GetPermissionsDefaultServerRoleId();
         // Fire-and-forget, so the settings callback does not wait for the lock.
         InvalidateCacheAsync().Forget();
      }
   }

   private void OnServerRoleMembersUpdated(ServerRoleMembersUpdated a)
   {
      InvalidateCacheAsync().Forget();
   }

   private async Task InvalidateCacheAsync()
   {
      // If a rebuild holds the lock, this clears the stopwatch after that rebuild finishes, so the
      // following refresh still picks up the change.
      using var _ = await _refreshLock.LockAsync(CancellationToken.None).ConfigureAwait(false);
      _timeSinceLastFullUpdate = null;
   }
}

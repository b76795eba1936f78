/*
 * Serves the admin UI's role-membership screens. One GET lists every ordered server-wide role,
 * plus a reader role and an editor role for each team, with member usernames and a default flag. A
 * second GET returns one role's members alongside all known usernames, and the POST replaces a
 * role's membership. Each action checks the EditServerRoles operation through the authorizer
 * first. Role identifiers are sent to the client as ResourceRoleKey.Format strings and read back
 * with ResourceRoleKey.Parse. Posted usernames are matched to stored users, and under Windows
 * authentication on a Windows host, unmatched names are looked up and created before membership is
 * saved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.TranslationServices;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Roles;

[Route("ui-api/roles")]
public class RolesController : Controller
{
    /// <summary>
    /// Key for the server-wide administrator role; the POST compares the parsed key against it to
    /// refuse administrator edits when the user service cannot edit users.
    /// </summary>
    private static readonly ResourceRoleKey AdministratorResourceRoleKey = new(ResourceKey.Server, ServerRole.Administrator.ServerRoleId);

    private readonly IUserDatabase _userDatabase;
    private readonly IUserService _userService;
    private readonly ServerRoleDatabase _serverRoleDatabase;
    private readonly IWindowsUserFinder _windowsUserFinder;
    private readonly TeamDatabase _teamDatabase;
    private readonly ResourceService _resourceService;
    private readonly IAuthorizer _authorizer;
    private readonly IGlobalAppSettingsSnapshot _appSettingsSnapshot;
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly TranslationCache _translationCache;

    public RolesController(
        IUserDatabase userDatabase,
        IUserService userService,
        ServerRoleDatabase serverRoleDatabase,
        IWindowsUserFinder windowsUserFinder,
        TeamDatabase teamDatabase,
        ResourceService resourceService,
        IAuthorizer authorizer,
        IGlobalAppSettingsSnapshot appSettingsSnapshot,
        GlobalAppSettings globalAppSettings,
        TranslationCache translationCache)
    {
        _userDatabase = userDatabase;
        _userService = userService;
        _serverRoleDatabase = serverRoleDatabase;
        _windowsUserFinder = windowsUserFinder;
        _teamDatabase = teamDatabase;
        _resourceService = resourceService;
        _authorizer = authorizer;
        _appSettingsSnapshot = appSettingsSnapshot;
        _globalAppSettings = globalAppSettings;
        _translationCache = translationCache;
    }

    [Authorize]
    [HttpGet]
    [Route("")]
    public async Task<object> Get(CancellationToken cancellationToken)
    {
        await _authorizer.AssertAuthorizationAsync(Operation.EditServerRoles, cancellationToken);

        var teams = await _teamDatabase.GetAllAsync(cancellationToken);

        // Teams are sorted by name here, and since LINQ's OrderBy is stable, the later sort on
        // display order keeps teams in name order within each role.
        var teamResourceKeys = teams
            .OrderBy(a => a.Name)
            .Select(a => new ResourceKey(ResourceType.Team, a.TeamId.ToString())).ToArray();
            
        // Names are fetched for the teams and for the server; where a name comes back missing or
        // empty, GetResourceRoleName falls back to the bare role label.
        var resourceNames = await _resourceService.GetResourceNamesAsync(teamResourceKeys.Concat(new[] { ResourceKey.Server }), cancellationToken);

        var settingsSnapshot = _globalAppSettings.GetSnapshot(null, false);
        // At server scope only roles with a DisplayOrder are listed, while each team contributes
        // exactly two rows, ContentReader and ContentEditor; for example, 3 ordered server roles
        // and 2 teams give 7 rows.
        var allResourceRoleKeys = ServerRole.All.Where(a => a.DisplayOrder != null).Select(a => new ResourceRoleKey(ResourceKey.Server, a.ServerRoleId))
            .Concat(teamResourceKeys.Select(a => new ResourceRoleKey(a, ServerRole.ContentReader.ServerRoleId)))
            .Concat(teamResourceKeys.Select(a => new ResourceRoleKey(a, ServerRole.ContentEditor.ServerRoleId)))
            .OrderBy(a => ServerRole.Get(a.RoleId).DisplayOrder)
            .ToArray();

        var serverRoleMembers = await _serverRoleDatabase.GetServerRoleMembersAsync(cancellationToken);

        var memberIds = serverRoleMembers.Select(a => a.MemberId).Distinct().ToArray();

        // Skips the user query when no role has members and uses an empty map instead.
        var members = memberIds.Length == 0
            ? new Dictionary<int, ServerUser>()
            : (await _userDatabase.GetUsersAsync(cancellationToken, memberIds))
            .ToDictionary(a => a.UserId, a => a);

        // IsDefault compares only the role id, not the resource, so every row whose role id equals
        // the default is flagged at both server and team scope; other rows get null rather than
        // false.
        var defaultRoleId = settingsSnapshot.GetPermissionsDefaultServerRoleId();

        // Groups membership rows by resource-role key and turns member ids into usernames; every
        // member id is expected to be present in the map loaded above.
        var usernamesByServerRole = serverRoleMembers.GroupBy(a => a.ResourceRoleKey).ToDictionary(a => a.Key, a => a
            .Select(a => a.MemberId).Distinct()
            .Select(d => members[d].Username).ToArray());

        var translation = await _translationCache.GetTranslationAsync(includeInvoiceTranslations: false, cancellationToken).ConfigureAwait(false);

        // Roles with no members get an empty array rather than null.
        return new RolesModel
        {
            RoleWithUsers = allResourceRoleKeys.Select(a => new RoleModel
            {
                RoleId = a.Format(),
                Name = GetResourceRoleName(resourceNames.GetValueOrDefault(a.ResourceKey), a.RoleId, translation),
                Users = usernamesByServerRole.GetValueOrDefault(a) ?? Array.Empty<string>(),
                IsDefault = a.RoleId == defaultRoleId ? true : null
            }).ToArray()
        };
    }

    [Authorize]
    [HttpGet]
    [Route("edit")]
    public async Task<object> Edit(string roleId, CancellationToken cancellationToken)
    {
        await _authorizer.AssertAuthorizationAsync(Operation.EditServerRoles, cancellationToken);

        var resourceRoleKey = ResourceRoleKey.Parse(roleId);
        var resourceNames = await _resourceService.GetResourceNamesAsync(new[] { resourceRoleKey.ResourceKey }, cancellationToken);
        // Single expects exactly one name back for the one requested key.
        var resourceName = resourceNames.Values.Single();

        var allUsers = (await _userDatabase.GetAllUsersAsync(cancellationToken)).ToDictionary(a => a.UserId, a => a);

        var serverUserIds = await _serverRoleDatabase.GetServerRoleMembersAsync(resourceRoleKey, cancellationToken);

        var groupMembers = serverUserIds.Select(a => allUsers[a].Username).ToArray();

        var translation = await _translationCache.GetTranslationAsync(includeInvoiceTranslations: false, cancellationToken);

        return new SaveRoleGetModel
        {
            Name = GetResourceRoleName(resourceName, resourceRoleKey.RoleId, translation),
            AllUsers = allUsers.Values.Select(a => a.Username).Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
            Users = groupMembers
        };
    }

    [Authorize]
    [HttpPost]
    [Route("edit")]
    public async Task<IActionResult> Edit(string roleId, string selectedUsers)
    {
        // When ModifyNotAllowed is authorized, the request returns Ok without saving anything,
        // even before the EditServerRoles check runs.
        if (await _authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed, CancellationToken.None))
            return Ok();

        await _authorizer.AssertAuthorizationAsync(Operation.EditServerRoles, CancellationToken.None);

        var resourceRoleKey = ResourceRoleKey.Parse(roleId);

        // Administrator membership can change only when the user service reports CanEditUsers;
        // otherwise an InvalidOperationException is thrown.
        if (resourceRoleKey.Equals(AdministratorResourceRoleKey) && !_userService.CanEditUsers)
            throw new InvalidOperationException("Cannot edit administrator permissions.");

            // selectedUsers holds one username per line, with blank lines dropped and exact
            // duplicates removed; null or empty input produces an empty id list.
            var serverUserIds = string.IsNullOrEmpty(selectedUsers)
                ? Array.Empty<int>()
                : (await GetServerUsersAsync(
                    selectedUsers.SplitIntoLines(StringSplitOptions.RemoveEmptyEntries).Distinct().ToArray(),
                    CancellationToken.None))
                .Select(a => a.UserId).ToArray();

            // Receives the complete id list for the role, so an empty selection passes an empty
            // array.
            await _serverRoleDatabase.SetMembersAsync(resourceRoleKey, CancellationToken.None, serverUserIds);

        return Ok();
    }

    /// <summary>
    /// Builds the label from "administration.permissions." plus the role's TranslationKey; for a
    /// named resource it appends " - [", the translated team word, the name and "]", e.g. "Content
    /// reader - [Team Sales]".
    /// </summary>
    private string GetResourceRoleName(string? resourceName, int roleId, Translation translation)
    {
        if (string.IsNullOrEmpty(resourceName))
            return translation.Mapper.GetValueOrDefault("administration.permissions." + ServerRole.Get(roleId).TranslationKey)!;

        return translation.Mapper.GetValueOrDefault("administration.permissions." + ServerRole.Get(roleId).TranslationKey) +
            $" - [{translation.Mapper.GetValueOrDefault("administration.teams.team")} {resourceName}]";
    }

    private async Task<ServerUser[]> GetServerUsersAsync(string[] parsedUsernames, CancellationToken cancellationToken)
    {
        var allUsers = await _userDatabase.GetAllUsersAsync(cancellationToken);
        // Stored users are matched to submitted names ignoring case; a name matching no stored
        // user survives only if the Windows lookup below finds it.
        var existingUsers = allUsers.Where(a => parsedUsernames.Any(c => a.Username.Equals(c, StringComparison.OrdinalIgnoreCase))).ToArray();

        // Outside Windows authentication, only already-stored users are returned.
        if (_globalAppSettings.GetSnapshot(null, false).AuthenticationType() != "Windows")
            return  existingUsers.ToArray();

        // On a non-Windows host nothing is looked up; otherwise each name without a stored match
        // goes to the Windows user finder, and names it cannot find are skipped.
        var users = System.OperatingSystem.IsWindows() ? parsedUsernames
            .Except(existingUsers.Select(a => a.Username).Distinct(), StringComparer.OrdinalIgnoreCase)
            .Select(a => _windowsUserFinder.Find(a)).Where(a => a != null)
            .Cast<IUserSource>()
            .ToArray() : Array.Empty<IUserSource>();

        // Accounts found by the Windows lookup are turned into server users here.
        var serverUsers = await _userService.GetOrCreateUsersAsync(users, CancellationToken.None);

        // Stored and newly resolved users are combined, and their ids become the new membership.
        return existingUsers.Union(serverUsers).ToArray();
    }
}

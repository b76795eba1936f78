/*
 * Defines the fixed set of server roles. Each has an id, a translation key, an optional display
 * order, the operations it grants, and the smaller set kept when the member is archived. Every
 * role is a static field built through CreateServerRole, which registers it in a shared id-to-role
 * dictionary and refreshes the All snapshot, so Get and All work once the type is initialized. The
 * constructor is private, so no roles beyond these fields can be created.
 */
using System.Collections.Generic;
using System.Linq;

namespace Oblatix.ManicTime.Server.Security.ServerRoles;

public class ServerRole
{
    public int ServerRoleId { get; }

    public string TranslationKey { get; }

    public int? DisplayOrder { get; }

    /// <summary>Operations which this role allows.</summary>
    public Operation[] Permissions { get; }

    /// <summary>Operations which the member still has even if archived.</summary>
    public Operation[] PermissionsWhenMemberArchived { get; }

    /// <summary>
    /// All is rebuilt as a new array after each registration, and once the type is initialized it
    /// holds all seven roles.
    /// </summary>
    public static ServerRole[] All { get; private set; }

    /// <summary>
    /// Looks a role up by id: Get(7) returns ContentEditor, and an id with no role makes the
    /// dictionary indexer throw KeyNotFoundException.
    /// </summary>
    public static ServerRole Get(int serverRoleId)
    {
        return _serverRoles[serverRoleId];
    }

    private ServerRole(int serverRoleId, string translationKey, int? displayOrder, Operation[] permissions, Operation[] permissionsWhenMemberArchived)
    {
        ServerRoleId = serverRoleId;
        TranslationKey = translationKey;
        DisplayOrder = displayOrder;
        Permissions = permissions;
        PermissionsWhenMemberArchived = permissionsWhenMemberArchived;
    }

    private static ServerRole CreateServerRole(
        int serverRoleId,
        string translationKey,
        int? displayOrder,
        Operation[] permissions,
        Operation[] permissionsWhenMemberArchived)
    {
        var serverRole = new ServerRole(serverRoleId, translationKey, displayOrder, permissions, permissionsWhenMemberArchived);

        // Add throws if two roles share an id, which would fail type initialization.
        _serverRoles.Add(serverRoleId, serverRole);

        All = _serverRoles.Values.ToArray();

        return serverRole;
    }

    public override string ToString()
    {
        return TranslationKey;
    }

    /// <summary>
    /// This must stay declared above the role fields, because static initializers run in text order
    /// and the dictionary has to exist before the first CreateServerRole call adds to it.
    /// </summary>
    private static readonly Dictionary<int, ServerRole> _serverRoles = new();

    /// <summary>
    /// Administrator is the only role here that keeps permissions when archived. The archived set
    /// drops UiReportsAccess, ApiAccess, ViewTimelines and ViewInvoices.
    /// </summary>
    public static readonly ServerRole Administrator = CreateServerRole(
        1, "administrator", 1,
        new[] { Operation.UiAccess, Operation.UiReportsAccess, Operation.ApiAccess, Operation.ViewTimelines, Operation.EditServerRoles, Operation.EditTeams, Operation.EditTimelines, Operation.RenameEnvironment, Operation.EditTagCombinationLists, Operation.CreateSetup, Operation.EditSettings, Operation.EditWorktimeSettings, Operation.EditGeneralSettings, Operation.EditScreenshotsSettings, Operation.EditEmailReportsSettings, Operation.EditServerFolders, Operation.EditSharedReportsSettings, Operation.ViewInvoices, Operation.ManagePlugins, Operation.ViewSystemNotifications },
        new[] { Operation.UiAccess, Operation.EditServerRoles, Operation.EditTeams, Operation.EditTimelines, Operation.RenameEnvironment, Operation.EditTagCombinationLists, Operation.CreateSetup, Operation.EditSettings, Operation.EditWorktimeSettings, Operation.EditGeneralSettings, Operation.EditScreenshotsSettings, Operation.EditEmailReportsSettings, Operation.EditServerFolders, Operation.EditSharedReportsSettings, Operation.ManagePlugins, Operation.ViewSystemNotifications });

    public static readonly ServerRole ContentReader = CreateServerRole(
        2, "contentReader", 3,
        new[] { Operation.UiAccess, Operation.UiReportsAccess, Operation.ApiAccess, Operation.ViewTimelines },
        new Operation[] { });

    /// <summary>
    /// Ids are not in display order: ContentEditor has id 7 but DisplayOrder 2, which places it
    /// between Administrator (1) and ContentReader (3).
    /// </summary>
    public static readonly ServerRole ContentEditor = CreateServerRole(
        7, "contentEditor", 2,
        new[] { Operation.UiAccess, Operation.UiReportsAccess, Operation.ApiAccess, Operation.ViewTimelines, Operation.EditContent, Operation.EditTagCombinationLists, Operation.EditLeave },
        new Operation[] { });

    /// <summary>
    /// Both anonymous roles have no DisplayOrder and add ModifyNotAllowed to their grants.
    /// AnonymousAdmin otherwise grants everything Administrator does, but keeps nothing when
    /// archived.
    /// </summary>
    public static readonly ServerRole AnonymousAdmin = CreateServerRole(
        3, "anonymousAdministrator", null,
        new[] { Operation.UiAccess, Operation.UiReportsAccess, Operation.ApiAccess, Operation.ViewTimelines, Operation.EditServerRoles, Operation.EditTeams, Operation.EditTimelines, Operation.RenameEnvironment, Operation.EditTagCombinationLists, Operation.CreateSetup, Operation.EditSettings, Operation.EditWorktimeSettings, Operation.EditGeneralSettings, Operation.EditServerFolders, Operation.EditScreenshotsSettings, Operation.EditEmailReportsSettings, Operation.ModifyNotAllowed, Operation.EditSharedReportsSettings, Operation.ViewInvoices, Operation.ManagePlugins, Operation.ViewSystemNotifications },
        new Operation[] { });

    public static readonly ServerRole AnonymousRegular = CreateServerRole(
        6, "anonymousRegularUser", null,
        new[] { Operation.UiAccess, Operation.UiReportsAccess, Operation.ApiAccess, Operation.ModifyNotAllowed },
        new Operation[] { });

    public static readonly ServerRole RegularUser = CreateServerRole(
        4, "regularUser", 4,
        new[] { Operation.UiAccess, Operation.UiReportsAccess, Operation.ApiAccess },
        new Operation[] { });

    /// <summary>
    /// Grants only ApiAccess, with no UI access at all.
    /// </summary>
    public static readonly ServerRole NoUiPermissions = CreateServerRole(
        5, "noUIPermissions", 5,
        new[] { Operation.ApiAccess },
        new Operation[] { });
}

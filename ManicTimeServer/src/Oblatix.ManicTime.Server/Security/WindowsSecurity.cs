/*
 * Startup service that makes a Windows account a server administrator. With the add-admin argument
 * it promotes the named login, or the current process identity when no name is given, and then
 * asks the app to exit. In local development without the no-admin argument it instead promotes the
 * current identity, but only if no administrator exists yet. Otherwise it does nothing and startup
 * continues. The database work runs inside a scoped task that supplies the user service and the
 * role database.
 */
#pragma warning disable 162
using System.Linq;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Threading;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Server.Web.ScopedTasks;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.ConsoleWriting;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.StartupServices;
using Task = System.Threading.Tasks.Task;

// ReSharper disable HeuristicUnreachableCode

namespace Oblatix.ManicTime.Server.Security;

[SupportedOSPlatform("windows")]
public class WindowsSecurity : ISecurityService
{
    private readonly ServerStartupArguments _startupArguments;
    private readonly IScopedTaskRunner _scopedTaskRunner;
    private readonly IWindowsUserFinder _windowsUserFinder;

    public WindowsSecurity(
        ServerStartupArguments startupArguments,
        IScopedTaskRunner scopedTaskRunner,
        IWindowsUserFinder windowsUserFinder)
    {
        _startupArguments = startupArguments;
        _scopedTaskRunner = scopedTaskRunner;
        _windowsUserFinder = windowsUserFinder;
    }

    public async System.Threading.Tasks.Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
    {
        WindowsUser user;
        if (_startupArguments.AddAdmin)
        {
            if (string.IsNullOrEmpty(_startupArguments.Username))
            {
                using var identity = WindowsIdentity.GetCurrent();
                ConsoleWriter.Info("Setting current user (" + identity.Name + ") as server administrator.");
                user = WindowsUser.Create(identity, _windowsUserFinder.GetDisplayNameAsync);
            }
            else
            {
                ConsoleWriter.Info("Setting user " + _startupArguments.Username + " as server administrator.");
                user = _windowsUserFinder.Find(_startupArguments.Username);
                // An unknown login name ends the app before any database work is done.
                if (user == null)
                {
                    ConsoleWriter.Info("Login name " + _startupArguments.Username + " not found.");
                    return StartupServiceStartResult.ExitApp;
                }
                ConsoleWriter.Info("Login name " + _startupArguments.Username + " found.");
            }
        }
        else
        {
            if (HostEnvironment.Type == HostEnvironmentType.LocalDevelopment && !_startupArguments.NoAdmin)
                user = null;
            else
                return StartupServiceStartResult.Continue;
        }

        using (Profiler.Task("AddAdministrator (WindowsUser)"))
        {
            // The scoped runner supplies the user service and role database as the lambda's
            // arguments, and the lambda captures user from above.
            await _scopedTaskRunner.ExecuteAsync<IUserService, ServerRoleDatabase>(
                (userService, serverRoleDatabase) => CreateWindowsUserAdministratorAsync(user, userService, serverRoleDatabase, cancellationToken),
                cancellationToken).ConfigureAwait(false);
        }

        // In add-admin mode the app exits after the promotion rather than continuing startup.
        if (_startupArguments.AddAdmin)
            return StartupServiceStartResult.ExitApp;

        return StartupServiceStartResult.Continue;
    }

    /// <summary>
    /// A null windowsUser means: promote the current identity only when the server has no
    /// administrator.
    /// </summary>
    private async Task CreateWindowsUserAdministratorAsync(
        WindowsUser windowsUser,
        IUserService userService,
        ServerRoleDatabase serverRoleDatabase,
        CancellationToken cancellationToken)
    {
        // This server-wide Administrator key is used only for the check of whether any
        // administrator already exists.
        var key = new ServerRoles.ResourceRoleKey(ResourceKey.Server, ServerRoles.ServerRole.Administrator.ServerRoleId);
        if (windowsUser == null)
        {
            var users = await serverRoleDatabase.GetServerRoleMembersAsync(key, cancellationToken).ConfigureAwait(false);
            // If an administrator already exists, the local-development fallback leaves all roles
            // unchanged.
            if (users.Any())
                return;

            ConsoleWriter.Info("Admin does not exist. Setting current user (" + WindowsIdentity.GetCurrent().Name + ") as server administrator.");

            windowsUser = WindowsUser.Create(WindowsIdentity.GetCurrent(), _windowsUserFinder.GetDisplayNameAsync);
        }

        ConsoleWriter.Info("Checking if user already exists...");
        // Looks up the account or creates it, so that a first-time login gets a server user id
        // before any role changes.
        var result = await userService.GetOrCreateUserAsync(windowsUser, cancellationToken).ConfigureAwait(false);

        ConsoleWriter.Info(result.ExistingUserFound ? "User found." : "User created.");

        // Takes the user out of the API-only NoUiPermissions role before adding Administrator, so
        // the user does not hold both server roles.
        await serverRoleDatabase.RemoveMembersAsync(
            new ServerRoles.ResourceRoleKey(ResourceKey.Server, ServerRoles.ServerRole.NoUiPermissions.ServerRoleId),
            cancellationToken, result.ServerUser.UserId).ConfigureAwait(false);

        await serverRoleDatabase.AddMembersAsync(
            new ServerRoles.ResourceRoleKey(ResourceKey.Server, ServerRoles.ServerRole.Administrator.ServerRoleId),
            cancellationToken, result.ServerUser.UserId).ConfigureAwait(false);

        ConsoleWriter.Success("User " + result.ServerUser.Username + " successfully set as server administrator.");
    }
}

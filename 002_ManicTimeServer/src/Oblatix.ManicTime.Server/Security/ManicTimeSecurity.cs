using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Server.Web.ScopedTasks;
using Oblatix.ManicTime.Shared.ConsoleWriting;
using Oblatix.ManicTime.Server.Data.Dao;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.StartupServices;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Security;

/// <summary>
/// ManicTime authentication (user name and password on this server): <c>addadmin -u USERNAME -p PASSWORD</c> gets or
/// creates the ManicTime user, sets its password and makes it a member of the Administrator server role.
/// </summary>
public class ManicTimeSecurity : ISecurityService
{
	private readonly ServerStartupArguments _startupArguments;
	private readonly IScopedTaskRunner _scopedTaskRunner;
	private readonly TokenGenerator _tokenGenerator;

	public ManicTimeSecurity(ServerStartupArguments startupArguments, IScopedTaskRunner scopedTaskRunner, TokenGenerator tokenGenerator)
	{
		_startupArguments = startupArguments;
		_scopedTaskRunner = scopedTaskRunner;
		_tokenGenerator = tokenGenerator;
	}

	public async Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
	{
		if (!_startupArguments.AddAdmin)
		{
			return StartupServiceStartResult.Continue;
		}

		if (string.IsNullOrEmpty(_startupArguments.Username) || string.IsNullOrEmpty(_startupArguments.Password))
		{
			ConsoleWriter.Error("Usage: addadmin -u USERNAME -p PASSWORD");
			return StartupServiceStartResult.ExitApp;
		}

		ConsoleWriter.Info("Setting user " + _startupArguments.Username + " as server administrator.");
		using (Profiler.Task("AddAdministrator (ManicTimeUser)"))
		{
			await _scopedTaskRunner.ExecuteAsync<IUserService, ServerRoleDatabase>(
				(userService, serverRoleDatabase) => CreateManicTimeUserAdministratorAsync(userService, serverRoleDatabase, cancellationToken),
				cancellationToken).ConfigureAwait(false);
		}

		return StartupServiceStartResult.ExitApp;
	}

	private async Task CreateManicTimeUserAdministratorAsync(IUserService userService, ServerRoleDatabase serverRoleDatabase, CancellationToken cancellationToken)
	{
		var userSource = userService.CreateUserSource(
			_startupArguments.Username!,
			_startupArguments.Username,
			_startupArguments.Password,
			_tokenGenerator.Generate(),
			_tokenGenerator.Generate(),
			_tokenGenerator.Generate());
		if (!userSource.ValidateEmail())
		{
			ConsoleWriter.Error("The user name of a ManicTime user is its e-mail address: " + userSource.Username + " is none.");
			return;
		}

		ConsoleWriter.Info("Checking if user already exists...");
		if (await userService.GetAsync(userSource, cancellationToken).ConfigureAwait(false) == null)
		{
			await userService.CreateUserAsync(userSource, cancellationToken).ConfigureAwait(false);
			ConsoleWriter.Info("User created.");
		}
		else
		{
			await userService.LockUserAsync(userSource, cancellationToken).ConfigureAwait(false);
			ConsoleWriter.Info("User found.");
		}

		// The lock secret set above is the one the password is set with.
		var user = (await userService.UnlockUserAsync(userSource, cancellationToken).ConfigureAwait(false))!;
		if (user.ActiveStatus == ActiveStatuses.Archived)
		{
			ConsoleWriter.Info("User " + user.Username + " is archived: the licence allows no more users.");
		}

		await serverRoleDatabase.RemoveMembersAsync(
			new ResourceRoleKey(ResourceKey.Server, ServerRole.NoUiPermissions.ServerRoleId),
			cancellationToken, user.UserId).ConfigureAwait(false);

		await serverRoleDatabase.AddMembersAsync(
			new ResourceRoleKey(ResourceKey.Server, ServerRole.Administrator.ServerRoleId),
			cancellationToken, user.UserId).ConfigureAwait(false);

		ConsoleWriter.Success("User " + user.Username + " successfully set as server administrator.");
	}
}

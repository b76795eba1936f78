using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Server.Web.ScopedTasks;
using Oblatix.ManicTime.Shared.ConsoleWriting;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.StartupServices;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Security;

/// <summary>
/// ManicTime authentication (user name and password on this server): <c>addadmin -u USERNAME -p PASSWORD</c> gets the
/// ManicTime user of that name, or creates it with that password through <see cref="IUserService.CreateUserAsync"/> (the name
/// must be an e-mail address; archived when the licence allows no more users), and makes it a member of the Administrator server role.
/// </summary>
public class ManicTimeSecurity : ISecurityService
{
	private readonly ServerStartupArguments _startupArguments;
	private readonly IScopedTaskRunner _scopedTaskRunner;
	private readonly ServerRoleDatabase _serverRoleDatabase;
	private readonly TokenGenerator _tokenGenerator;

	public ManicTimeSecurity(ServerStartupArguments startupArguments, IScopedTaskRunner scopedTaskRunner, ServerRoleDatabase serverRoleDatabase, TokenGenerator tokenGenerator)
	{
		_startupArguments = startupArguments;
		_scopedTaskRunner = scopedTaskRunner;
		_serverRoleDatabase = serverRoleDatabase;
		_tokenGenerator = tokenGenerator;
	}

	public async Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
	{
		// Without addadmin this service does nothing and startup continues.
		if (!_startupArguments.AddAdmin)
		{
			return StartupServiceStartResult.Continue;
		}

		// Both values are needed to create the user. Any addadmin run ends the app.
		if (string.IsNullOrEmpty(_startupArguments.Username) || string.IsNullOrEmpty(_startupArguments.Password))
		{
			ConsoleWriter.Error("Usage: addadmin -u USERNAME -p PASSWORD");
			return StartupServiceStartResult.ExitApp;
		}

		ConsoleWriter.Info("Setting user " + _startupArguments.Username + " as server administrator.");
		using (Profiler.Task("AddAdministrator (ManicTimeUser)"))
		{
			await _scopedTaskRunner.ExecuteAsync<IUserService>(
				userService => CreateManicTimeUserAdministratorAsync(userService, cancellationToken),
				cancellationToken).ConfigureAwait(false);
		}

		return StartupServiceStartResult.ExitApp;
	}

	private async Task CreateManicTimeUserAdministratorAsync(IUserService userService, CancellationToken cancellationToken)
	{
		// The cast throws InvalidCastException unless CreateUserSource returns a ManicTimeUser.
		var userSource = (ManicTimeUser)userService.CreateUserSource(
			_startupArguments.Username!,
			_startupArguments.Username,
			_startupArguments.Password,
			_tokenGenerator.Generate(),
			_tokenGenerator.Generate(),
			_tokenGenerator.Generate());

		ConsoleWriter.Info("Checking if user already exists...");
		var user = await userService.GetAsync(userSource, cancellationToken).ConfigureAwait(false);
		// An existing user keeps its password; -p is used only to create one.
		if (user == null)
		{
			await userService.CreateUserAsync(userSource, cancellationToken).ConfigureAwait(false);
			// Sets the password with the lock secret the user was created with.
			user = (await userService.UnlockUserAsync(userSource, cancellationToken).ConfigureAwait(false))!;
			ConsoleWriter.Info("User created.");
		}
		else
		{
			ConsoleWriter.Info("User found.");
		}

		// Leaves NoUiPermissions before joining Administrator, so the user does not hold both.
		// Removal is a no-op for a non-member, and AddMembersAsync skips existing members, so
		// rerunning changes nothing.
		await _serverRoleDatabase.RemoveMembersAsync(
			new ResourceRoleKey(ResourceKey.Server, ServerRole.NoUiPermissions.ServerRoleId),
			cancellationToken, user.UserId).ConfigureAwait(false);

		await _serverRoleDatabase.AddMembersAsync(
			new ResourceRoleKey(ResourceKey.Server, ServerRole.Administrator.ServerRoleId),
			cancellationToken, user.UserId).ConfigureAwait(false);

		ConsoleWriter.Success("User " + user.Username + " successfully set as server administrator.");
	}
}

/*
 * Pairs a server user with a flag telling whether an existing user was found, as
 * GetOrCreateUserAsync returns them.
 */
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public class GetOrCreateUserResult
{
	public GetOrCreateUserResult(ServerUser serverUser, bool existingUserFound)
	{
		ServerUser = serverUser;
		ExistingUserFound = existingUserFound;
	}

	public ServerUser ServerUser { get; }

	public bool ExistingUserFound { get; }
}

/*
 * Keeps each user's allowed operations by user id, so UserAllowedOperationsBuilder runs once per
 * id for as long as this instance lives.
 */
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

/// <summary>The allowed operations of many users, built once a user.</summary>
public class UsersAllowedOperationsBuilder
{
	private readonly UserAllowedOperationsBuilder _userAllowedOperationsBuilder;
	private readonly Dictionary<int, IReadOnlySet<ServerUserOperation>> _built = new();

	public UsersAllowedOperationsBuilder(UserAllowedOperationsBuilder userAllowedOperationsBuilder)
	{
		_userAllowedOperationsBuilder = userAllowedOperationsBuilder;
	}

	public IReadOnlySet<ServerUserOperation> GetAllowedOperations(ServerUser user)
	{
		// A later user object with an id already seen gets the earlier set, even if its status has
		// changed since.
		if (!_built.TryGetValue(user.UserId, out var operations))
		{
			_built[user.UserId] = operations = _userAllowedOperationsBuilder.Build(user);
		}

		return operations;
	}
}

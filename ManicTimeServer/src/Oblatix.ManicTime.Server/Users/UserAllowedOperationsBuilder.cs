using Oblatix.ManicTime.Server.Data.Dao;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

/// <summary>
/// The operations allowed on one user for the signed-in user: nobody archives itself, and a user comes back from the
/// archive only while the licence has room for another user.
/// </summary>
public class UserAllowedOperationsBuilder
{
	private readonly int _currentUserId;
	private readonly bool _canAddNewUsers;

	public UserAllowedOperationsBuilder(string authenticationType, int currentUserId, bool canAddNewUsers)
	{
		_currentUserId = currentUserId;
		_canAddNewUsers = canAddNewUsers;
	}

	public IReadOnlySet<ServerUserOperation> Build(ServerUser user)
	{
		var result = new HashSet<ServerUserOperation>();
		if (user.ActiveStatus == ActiveStatuses.Archived)
		{
			if (_canAddNewUsers)
			{
				result.Add(ServerUserOperation.Unarchive);
			}
		}
		else if (user.UserId != _currentUserId)
		{
			// Nobody gets Archive on their own account.
			result.Add(ServerUserOperation.Archive);
		}

		// Can be empty: an archived user while the licence is full, or the current user.
		return result;
	}
}

namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// Reads and writes of the Users table.
/// </summary>
public interface IUserDatabase
{
	/// <summary>
	/// Returns the users matching every filter set in the query, ordered by UserId.
	/// </summary>
	Task<ServerUser[]> GetAsync(UserDatabaseQuery query, CancellationToken cancellationToken = default);

	/// <summary>Every user not marked as deleted.</summary>
	Task<ServerUser[]> GetAllUsersAsync(CancellationToken cancellationToken = default);

	/// <summary>The users with these ids, those marked as deleted too.</summary>
	Task<ServerUser[]> GetUsersAsync(CancellationToken cancellationToken, params int[] userIds);

	/// <summary>Inserts a new user (<see cref="ServerUser.UserId"/> 0) or updates one; returns it as stored.</summary>
	Task<ServerUser> SaveAsync(ServerUser user, CancellationToken cancellationToken = default);

	/// <summary>Removes the user's row.</summary>
	Task DeleteAsync(int userId, CancellationToken cancellationToken = default);
}

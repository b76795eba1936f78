/*
 * Immutable filter for GetAsync, built by copying All through the With methods; each With returns
 * a new query and leaves All unchanged.
 */
namespace Oblatix.ManicTime.Shared.Users;

/// <summary>Which users <see cref="IUserDatabase.GetAsync"/> returns; <see cref="All"/> is every user not marked as deleted.</summary>
public record UserDatabaseQuery
{
	public static UserDatabaseQuery All { get; } = new();

	/// <summary>
	/// Null matches any id; WithUserIds replaces this list rather than adding to it.
	/// </summary>
	public int[]? UserIds { get; init; }

	public string? UserType { get; init; }

	public string? UserKey { get; init; }

	public bool IncludeArchived { get; init; } = true;

	public bool IncludeMarkedAsDeleted { get; init; }

	public UserDatabaseQuery WithUserIds(params int[] userIds)
	{
		return this with { UserIds = userIds };
	}

	public UserDatabaseQuery WithUserId(int userId)
	{
		return WithUserIds(userId);
	}

	public UserDatabaseQuery WithUserTypeAndKey(string userType, string userKey)
	{
		return this with { UserType = userType, UserKey = userKey };
	}
}

namespace Oblatix.ManicTime.Server.Users;

/// <summary>What an administrator may do to a user in the user list.</summary>
public enum ServerUserOperation
{
	/// <summary>
	/// Offered only for users who are not archived and are not the current user.
	/// </summary>
	Archive,
	/// <summary>
	/// Offered only for archived users, and only while the licence has room.
	/// </summary>
	Unarchive
}

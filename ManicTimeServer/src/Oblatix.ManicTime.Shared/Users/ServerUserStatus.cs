namespace Oblatix.ManicTime.Shared.Users;

/// <summary>Whether a user is active, archived (kept for its data) or deleted.</summary>
public enum ServerUserStatus
{
	Active,
	Archived,
	Deleted
}

namespace Oblatix.ManicTime.Server.Data.Dao;

/// <summary>Values of <see cref="Shared.Users.ServerUser.ActiveStatus"/>.</summary>
public static class ActiveStatuses
{
	/// <summary>The user can sign in.</summary>
	public const int Active = 0;

	/// <summary>A new ManicTime user that has not set its password yet (activation mail).</summary>
	public const int NotActivated = 1;

	/// <summary>A ManicTime user whose password an administrator reset (password-reset mail).</summary>
	public const int PasswordReset = 2;

	/// <summary>Kept for its data, but not counted against the licence and with only the archived-member permissions.</summary>
	public const int Archived = 3;
}

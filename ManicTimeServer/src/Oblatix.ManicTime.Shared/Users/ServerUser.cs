using LinqToDB.Mapping;
using Oblatix.ManicTime.Server.Data.Dao;

namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// A user of the server, a row of the Users table. Its <see cref="UserType"/> and <see cref="UserKey"/> name it in its
/// source: "ManicTime" and the lower-case user name, or "Windows" and the security id. Changes make a new copy.
/// </summary>
[Table("Users")]
public record ServerUser
{
	/// <summary>
	/// Zero until the user is inserted; SaveAsync inserts when it is zero.
	/// </summary>
	[PrimaryKey, Identity]
	public int UserId { get; init; }

	[Column, NotNull]
	public string UserType { get; init; } = "";

	[Column, NotNull]
	public string UserKey { get; init; } = "";

	[Column, NotNull]
	public string Username { get; init; } = "";

	[Column, NotNull]
	public string DisplayName { get; init; } = "";

	/// <summary>The password hash (<see cref="Server.Security.PasswordHasher"/>) of a ManicTime user.</summary>
	[Column, Newtonsoft.Json.JsonIgnore]
	public string? Password { get; init; }

	/// <summary>The secret the desktop-client access tokens of this user are signed with; a new one invalidates them.</summary>
	[Column, Newtonsoft.Json.JsonIgnore]
	public string? Token { get; init; }

	/// <summary>The secret the sign-in cookies of this user carry; a new one signs the user out everywhere.</summary>
	[Column, Newtonsoft.Json.JsonIgnore]
	public string? CookieSecret { get; init; }

	/// <summary>While set, the user can't sign in; it sets its password with the secret this holds encrypted (Server.Users.LockSecretProtector).</summary>
	[Column, Newtonsoft.Json.JsonIgnore]
	public string? LockSecret { get; init; }

	[Column, Newtonsoft.Json.JsonIgnore]
	public string? PasswordResetSecret { get; init; }

	[Column]
	public DateTime? PasswordResetDate { get; init; }

	/// <summary>One of <see cref="ActiveStatuses"/>.</summary>
	[Column]
	public int ActiveStatus { get; init; }

	/// <summary>
	/// Only a mark: the row stays and UserCache skips it. IUserDatabase.DeleteAsync removes the
	/// row.
	/// </summary>
	[Column]
	public bool Deleted { get; init; }

	[Column]
	public string? MailError { get; init; }

	/// <summary>
	/// With a lock secret the user starts NotActivated and must set a password first; without one
	/// it is Active at once.
	/// </summary>
	public static ServerUser CreateNew(string userType, string userKey, string username, string displayName, string? lockSecret = null)
	{
		return new ServerUser
		{
			UserType = userType,
			UserKey = userKey,
			Username = username,
			DisplayName = displayName,
			LockSecret = lockSecret,
			ActiveStatus = lockSecret == null ? ActiveStatuses.Active : ActiveStatuses.NotActivated
		};
	}

	/// <summary>
	/// Keeps the secrets and the status; only the names and the key change.
	/// </summary>
	public ServerUser Update(string username, string displayName, string userKey)
	{
		return this with { Username = username, DisplayName = displayName, UserKey = userKey };
	}

	/// <summary>
	/// Only an Active user moves to PasswordReset; NotActivated and Archived users keep their
	/// status.
	/// </summary>
	public ServerUser Lock(string lockSecret)
	{
		return this with { LockSecret = lockSecret, ActiveStatus = ActiveStatus == ActiveStatuses.Active ? ActiveStatuses.PasswordReset : ActiveStatus };
	}

	/// <summary>
	/// Clears the lock and sets new secrets; an archived user stays archived.
	/// </summary>
	public ServerUser Unlock(string password, string token, string cookieSecret)
	{
		return this with
		{
			LockSecret = null,
			Password = password,
			Token = token,
			CookieSecret = cookieSecret,
			ActiveStatus = ActiveStatus == ActiveStatuses.Archived ? ActiveStatuses.Archived : ActiveStatuses.Active
		};
	}

	/// <summary>
	/// Only records the request; the password and existing sign-ins stay until ResetPassword.
	/// </summary>
	public ServerUser ForgetPassword(string passwordResetSecret, DateTime passwordResetDate)
	{
		return this with { PasswordResetSecret = passwordResetSecret, PasswordResetDate = passwordResetDate };
	}

	/// <summary>Sets the password through a password-reset request, which it uses up.</summary>
	public ServerUser ResetPassword(string password, string token, string cookieSecret)
	{
		return ResetPasswordHard(password, token, cookieSecret).RemoveResetPassword();
	}

	/// <summary>Sets the password and new secrets, which ends every sign-in of the user.</summary>
	public ServerUser ResetPasswordHard(string? password, string token, string cookieSecret)
	{
		return this with { Password = password, Token = token, CookieSecret = cookieSecret };
	}

	/// <summary>
	/// Clears the reset request so its secret no longer matches.
	/// </summary>
	public ServerUser RemoveResetPassword()
	{
		return this with { PasswordResetSecret = null, PasswordResetDate = null };
	}

	/// <summary>
	/// Null clears the error.
	/// </summary>
	public ServerUser SetMailError(string? mailError)
	{
		return this with { MailError = mailError };
	}

	/// <summary>
	/// Keeps LockSecret and Password so RestoreFromArchive can work the status out again.
	/// </summary>
	public ServerUser Archive()
	{
		return this with { ActiveStatus = ActiveStatuses.Archived };
	}

	/// <summary>Back from the archive: active again, or still waiting for its password when it is locked.</summary>
	public ServerUser RestoreFromArchive()
	{
		// Locked with no password yet gives NotActivated; locked with a password gives
		// PasswordReset.
		return this with
		{
			ActiveStatus = LockSecret == null ? ActiveStatuses.Active : Password == null ? ActiveStatuses.NotActivated : ActiveStatuses.PasswordReset
		};
	}

	public ServerUser Delete()
	{
		return this with { Deleted = true };
	}
}

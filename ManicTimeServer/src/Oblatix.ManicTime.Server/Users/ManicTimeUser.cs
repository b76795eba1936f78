using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

/// <summary>A ManicTime account (user name and password on this server), with the secrets of the change being made to it.</summary>
public class ManicTimeUser : IUserSource
{
	/// <summary>
	/// Stored as the user type. Sign-in and GetOrCreateUserAsync match users by it.
	/// </summary>
	public const string Type = "ManicTime";

	public ManicTimeUser(string username, string? displayName, string? password, string? token, string? cookieSecret, string? lockSecret, string? passwordResetSecret)
	{
		Username = username;
		// Without a display name, the user name is shown.
		DisplayName = displayName ?? username;
		Password = password;
		Token = token;
		CookieSecret = cookieSecret;
		LockSecret = lockSecret;
		PasswordResetSecret = passwordResetSecret;
	}

	/// <summary>A user to lock: it sets a new password with <paramref name="lockSecret"/>.</summary>
	public ManicTimeUser(string username, string? displayName, string lockSecret)
		: this(username, displayName, null, null, null, lockSecret, null)
	{
	}

	/// <summary>A user asking for a password reset with <paramref name="passwordResetSecret"/> at <paramref name="passwordResetDate"/>.</summary>
	public ManicTimeUser(string username, string passwordResetSecret, DateTime passwordResetDate)
		: this(username, null, null, null, null, null, passwordResetSecret)
	{
		// Only this constructor sets the date. ForgetPasswordAsync rejects a user without it.
		PasswordResetDate = passwordResetDate;
	}

	public string UserType => Type;

	/// <summary>The lower-case user name.</summary>
	public string UserKey => Username.ToLowerInvariant();

	public string Username { get; }

	public string DisplayName { get; }

	public string? Password { get; }

	public string? Token { get; }

	public string? CookieSecret { get; }

	public string? LockSecret { get; }

	public string? PasswordResetSecret { get; }

	public DateTime? PasswordResetDate { get; init; }

	public Task<UserDetails> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken)
	{
		// No outside lookup is done: the details are the display name already held, so the timeout
		// and token are not used.
		return Task.FromResult(new UserDetails(DisplayName));
	}
}

namespace Oblatix.ManicTime.Shared.Users;

/// <summary>A user as its source (ManicTime accounts, Windows) knows it; <see cref="ServerUser"/> is made from it.</summary>
public interface IUserSource
{
	string UserType { get; }

	/// <summary>
	/// Together with UserType, this names the user; ServerUser shows the forms.
	/// </summary>
	string UserKey { get; }

	string? Username { get; }

	Task<UserDetails> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken);
}

/*
 * Declares the user operations of the server: turning an IUserSource (such as a ManicTimeUser or
 * WindowsUser) into a stored ServerUser, locking, password resets, deactivation and deletion,
 * licence checks, allowed operations and Active Directory name updates. Callers such as
 * UserMiddleware pass a source to GetOrCreateUserAsync and take the user from its result. The
 * reset methods take a ManicTimeUser that carries the new password, token and cookie secret.
 */
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public interface IUserService
{
	bool CanEditUsers { get; }

	IUserSource CreateUserSource(string username, string? displayName = null, string? password = null, string? token = null, string? cookieSecret = null, string? lockSecret = null, string? passwordResetSecret = null);

	Task<ServerUser> GetAsync(IUserSource userSource, CancellationToken cancellationToken = default);

	Task<GetOrCreateUserResult> GetOrCreateUserAsync(IUserSource userSource, CancellationToken cancellationToken = default);

	Task<ServerUser[]> GetOrCreateUsersAsync(IEnumerable<IUserSource> userSources, CancellationToken cancellationToken = default);

	Task<ServerUser> CreateUserAsync(IUserSource user, CancellationToken cancellationToken = default);

	Task<ServerUser?> LockUserAsync(IUserSource user, CancellationToken cancellationToken = default);

	Task<ServerUser?> UnlockUserAsync(IUserSource user, CancellationToken cancellationToken = default);

	Task<ServerUser> ForgetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken = default);

	/// <summary>
	/// In UserService this throws ArgumentException when the reset secret, password, token or
	/// cookie secret is empty. It returns null when no user has the type and key, or when the
	/// stored reset secret is null or differs from the SHA-256 of the given one.
	/// </summary>
	Task<ServerUser?> ResetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken = default);

	/// <summary>
	/// No reset secret is asked for or checked here: any user found by type and key gets the new
	/// password, and null comes back only when none is found.
	/// </summary>
	Task<ServerUser?> ResetPasswordHardAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken = default);

	Task RemoveAllExpiredPasswordResetsAsync(CancellationToken cancellationToken = default);

	Task ChangeUserEmailAsync(int userId, string email, CancellationToken cancellationToken = default);

	Task SetMailErrorAsync(int userId, string? mailError, CancellationToken cancellationToken = default);

	Task<ServerUser?> DeactivateAsync(ServerUser serverUser, CancellationToken cancellationToken = default);

	Task DeleteAsync(int userId, CancellationToken cancellationToken = default);

	Task RemoveAllUserReferencesAsync(int userId, CancellationToken cancellationToken = default);

	Task RemoveAllDeletedUserReferencesAsync(CancellationToken cancellationToken = default);

	Task<bool> IsUserCountBelowLicenseLimitAsync(CancellationToken cancellationToken = default);

	Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetAllowedOperationsAsync(IEnumerable<ServerUser> users, int currentUserId, CancellationToken cancellationToken = default);

	Task<bool> CheckAllowedOperationsAsync(ServerUser user, int currentUserId, ServerUserOperation serverUserOperation, CancellationToken cancellationToken = default);

	Task UpdateNameFromActiveDirectoryAsync(ServerUser user, CancellationToken cancellationToken = default);

	Task UpdateNamesFromActiveDirectoryAsync(IEnumerable<ServerUser> users, CancellationToken cancellationToken = default);

	/// <summary>
	/// Users whose names are equal when case is ignored are renamed with "_old" suffixes, except
	/// the one that keeps the name.
	/// </summary>
	Task RenameDuplicateUsernames(CancellationToken cancellationToken = default);
}

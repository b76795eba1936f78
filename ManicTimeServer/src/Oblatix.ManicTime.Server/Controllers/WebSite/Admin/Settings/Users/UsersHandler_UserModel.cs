using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared.Helpers;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Users;

/// <summary>A user as the user administration shows it, with its teams and roles (filled in by the caller).</summary>
public class UsersHandler_UserModel
{
	public int UserId { get; init; }

	public string Username { get; init; } = "";

	public string Name { get; init; } = "";

	/// <summary>The page where the user sets its password, while it is locked (not activated or reset).</summary>
	public string? SetPasswordUrl { get; init; }

	/// <summary>One of ActiveStatuses: 0 active, 1 not activated, 2 password reset, 3 archived.</summary>
	public int ActiveStatus { get; init; }

	/// <summary>"ManicTime" or "Windows".</summary>
	public string UserType { get; init; } = "";

	/// <summary>The subject of the last activation or reset mail that could not be sent.</summary>
	public string? MailError { get; init; }

	public bool IsCurrentUser { get; init; }

	/// <summary>What the signed-in user may do with this user ("archive", "unarchive").</summary>
	public string[] AllowedOperations { get; init; } = Array.Empty<string>();

	/// <summary>
	/// Create leaves this empty; the caller adds team names afterwards because the list has no
	/// setter. Roles works the same way.
	/// </summary>
	public List<string> Teams { get; } = new();

	public List<string> Roles { get; } = new();

	/// <summary>
	/// IsCurrentUser is true only when userId equals currentUserId. Each allowed operation is sent
	/// by its enum name in camel case, in the order the set enumerates them.
	/// </summary>
	public static UsersHandler_UserModel Create(int userId, string username, string displayName, string? setPasswordUrl, int activeStatus, string userType, string? mailError, int currentUserId, IReadOnlySet<ServerUserOperation> allowedOperations)
	{
		return new UsersHandler_UserModel
		{
			UserId = userId,
			Username = username,
			Name = displayName,
			SetPasswordUrl = setPasswordUrl,
			ActiveStatus = activeStatus,
			UserType = userType,
			MailError = mailError,
			IsCurrentUser = userId == currentUserId,
			AllowedOperations = allowedOperations.Select(a => a.ToString().ToCamelCase()).ToArray()
		};
	}
}

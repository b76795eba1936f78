/*
 * Turns a server user into the user the reports show, with a single status.
 */
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Shared.Reporting.CommonQueries;

/// <summary>A user whose timelines the reports read.</summary>
public record CommonReportUser(int UserId, string DisplayName, ServerUserStatus Status)
{
	public static CommonReportUser Create(ServerUser user)
	{
		// Deleted is checked before Archived, so a user who is both deleted and archived is
		// reported as Deleted.
		var status = user.Deleted ? ServerUserStatus.Deleted : user.ActiveStatus == ActiveStatus.Archived ? ServerUserStatus.Archived : ServerUserStatus.Active;
		return new CommonReportUser(user.UserId, user.DisplayName, status);
	}
}

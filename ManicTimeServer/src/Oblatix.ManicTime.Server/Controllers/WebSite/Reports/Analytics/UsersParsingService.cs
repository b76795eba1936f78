using Oblatix.ManicTime.Shared.Teams;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics;

/// <summary>Reads the users the web UI sends.</summary>
public class UsersParsingService
{
	/// <summary>Team members as the UI sends them: "userId" for a user, "userId;environmentId" for one computer of a user.</summary>
	public TeamMember[] ParseTeamMembers(string[] userIds)
	{
		// Blank entries are dropped and the rest trimmed. Duplicates are removed after parsing, by
		// TeamMember equality.
		return userIds
			.Where(a => !string.IsNullOrWhiteSpace(a))
			.Select(a => TeamMember.Parse(a.Trim()))
			.Distinct()
			.ToArray();
	}
}

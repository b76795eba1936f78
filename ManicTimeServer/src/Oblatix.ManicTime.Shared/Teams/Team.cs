using LinqToDB.Mapping;

namespace Oblatix.ManicTime.Shared.Teams;

/// <summary>A team of users, a row of the Teams table; its members are kept one a line (<see cref="TeamMember.Format"/>).</summary>
[Table("Teams")]
public record Team
{
	[PrimaryKey, Identity]
	public int TeamId { get; init; }

	[Column, NotNull]
	public string Name { get; init; } = "";

	[Column("Members"), NotNull]
	public string MembersValue { get; init; } = "";

	/// <summary>
	/// Members are parsed again on each read, and blank lines are skipped. A malformed line makes
	/// TeamMember.Parse throw.
	/// </summary>
	[NotColumn]
	public TeamMember[] Members => MembersValue.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(TeamMember.Parse).ToArray();

	/// <summary>A team not saved yet, without members.</summary>
	public static Team CreateNew(string name)
	{
		return new Team { Name = name };
	}

	public Team UpdateName(string name)
	{
		return this with { Name = name };
	}

	public Team SetMembers(IEnumerable<TeamMember> members)
	{
		// One member is written per line, matching the split in Members.
		return this with { MembersValue = string.Join("\n", members.Select(a => a.Format())) };
	}

	public Team RemoveMember(int userId)
	{
		// Every entry of the user is removed, including ones for a single environment.
		return this with { MembersValue = string.Join("\n", Members.Where(a => a.UserId != userId).Select(a => a.Format())) };
	}
}

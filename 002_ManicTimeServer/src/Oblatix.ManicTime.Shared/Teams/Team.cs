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

	[NotColumn]
	public IReadOnlyCollection<TeamMember> Members => MembersValue.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(TeamMember.Parse).ToArray();

	public Team RemoveMember(int userId)
	{
		return this with { MembersValue = string.Join("\n", Members.Where(a => a.UserId != userId).Select(a => a.Format())) };
	}
}

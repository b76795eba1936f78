namespace Oblatix.ManicTime.Shared.Teams;

/// <summary>A member of a team: a user, or only one environment (computer) of a user. Written "userId" or "userId;environmentId".</summary>
public record TeamMember(int UserId, string? EnvironmentId = null)
{
	/// <summary>Whether the timelines of <paramref name="userId"/> on <paramref name="environmentId"/> belong to this member.</summary>
	public bool Includes(int userId, string? environmentId)
	{
		// A member without an environment includes every environment of the user. Environment ids
		// are compared with case.
		return UserId == userId && (EnvironmentId == null || EnvironmentId == environmentId);
	}

	public string Format()
	{
		return EnvironmentId == null ? UserId.ToString() : $"{UserId};{EnvironmentId}";
	}

	public static TeamMember Parse(string value)
	{
		var separator = value.IndexOf(';');
		// Only the first ';' splits, so "7;a;b" gives environment "a;b", and "7;" gives "" rather
		// than null. int.Parse uses the current culture and throws on text that is not a number.
		return separator < 0 ? new TeamMember(int.Parse(value)) : new TeamMember(int.Parse(value[..separator]), value[(separator + 1)..]);
	}
}

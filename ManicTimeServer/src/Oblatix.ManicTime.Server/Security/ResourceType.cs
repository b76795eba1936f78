namespace Oblatix.ManicTime.Server.Security;

/// <summary>The kind of resource a role is granted on: the whole server or one team.</summary>
public enum ResourceType
{
	/// <summary>
	/// Server keys have an empty id; team keys have the team's id as text.
	/// </summary>
	Server,
	Team
}

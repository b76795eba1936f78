namespace Oblatix.ManicTime.Shared.Timelines.Schema;

/// <summary>
/// What the change log of a timeline holds: its <see cref="Type"/>; a schema made by <see cref="CreateInherited"/> also
/// names the schema type it extends (<see cref="BaseType"/>) and its <see cref="Version"/>.
/// </summary>
public record TimelineSchema(TimelineType Type)
{
	/// <summary>
	/// This is null for a schema made directly and is set only by CreateInherited.
	/// </summary>
	public TimelineType? BaseType { get; init; }

	public Version? Version { get; init; }

	/// <summary>A schema of its own type <paramref name="name"/> that holds what this one holds.</summary>
	public TimelineSchema CreateInherited(string name, Version version)
	{
		// BaseType is this schema's Type, not its BaseType, so only the one level up is named.
		return new TimelineSchema(new TimelineType(name)) { BaseType = Type, Version = version };
	}
}

namespace Oblatix.ManicTime.Server.Security;

/// <summary>A resource a role is granted on, written as "Type:Id" (e.g. "Server:" or "Team:5").</summary>
public record ResourceKey(ResourceType Type, string Id)
{
	public static ResourceKey Server { get; } = new(ResourceType.Server, "");

	public string Format()
	{
		return $"{Type}:{Id}";
	}

	public static ResourceKey Parse(string value)
	{
		// Without a colon the whole value is the type and the id is empty. Only the first colon
		// splits, so an id may contain colons. Enum.Parse throws for an unknown type.
		var separator = value.IndexOf(':');
		return separator < 0
			? new ResourceKey(Enum.Parse<ResourceType>(value), "")
			: new ResourceKey(Enum.Parse<ResourceType>(value[..separator]), value[(separator + 1)..]);
	}
}

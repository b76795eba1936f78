using Oblatix.ManicTime.Shared.Timelines;

namespace Oblatix.ManicTime.Server.Resources.V3;

/// <summary>A timeline property: its name and value hash, and its value where asked for.</summary>
public class V3TimelinePropertyResource
{
	public string Name { get; set; } = "";

	/// <summary>
	/// Null when the client already has the value or it was not asked for.
	/// </summary>
	public string? Value { get; set; }

	public string? ValueHash { get; set; }

	/// <summary>The property without its value.</summary>
	public static V3TimelinePropertyResource CreateDefault(TimelineProperty property)
	{
		return new V3TimelinePropertyResource { Name = property.Name, ValueHash = property.ValueHash };
	}

	/// <summary>Properties with their values, but for values whose hash is in <paramref name="knownPropertyValueHashes"/> (the client has them).</summary>
	public static Func<TimelineProperty, V3TimelinePropertyResource> CreateWithAllPropertyValues(string[]? knownPropertyValueHashes)
	{
		// With null hashes every value is sent. Example: with known hashes ["h1"], a property
		// hashed "h1" goes out with only its name and hash.
		return a => new V3TimelinePropertyResource
		{
			Name = a.Name,
			ValueHash = a.ValueHash,
			Value = knownPropertyValueHashes?.Contains(a.ValueHash) == true ? null : a.Value
		};
	}
}

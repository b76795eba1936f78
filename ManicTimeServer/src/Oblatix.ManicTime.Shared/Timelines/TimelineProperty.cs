namespace Oblatix.ManicTime.Shared.Timelines;

/// <summary>A named value a client keeps with its timeline; <see cref="ValueHash"/> lets clients skip values they already have.</summary>
public record TimelineProperty(string Name, string? Value, string? ValueHash)
{
	/// <summary>The property; with no hash given, the hash of the value.</summary>
	public static TimelineProperty Create(string name, string? value, string? valueHash)
	{
		// A given hash is kept as it is, even when it does not match the value. A null value with
		// no hash gives a null hash.
		return new TimelineProperty(name, value, valueHash ?? value?.GetHashAsBase64String());
	}
}

using System.Globalization;

namespace Oblatix.ManicTime.Shared;

/// <summary>
/// A version stamp: a number that starts at a random value and grows by a random step with each change,
/// so that two stamps of one item differ and stamps of different items rarely meet. Kept as its decimal text.
/// </summary>
public sealed class RandomSequence : IEquatable<RandomSequence>
{
	internal RandomSequence(long value)
	{
		Value = value;
	}

	public long Value { get; }

	/// <summary>The sequence written by <see cref="Format"/>; null for a null or empty text (an item not saved yet).</summary>
	public static RandomSequence? Parse(string? value)
	{
		// NumberStyles.None allows digits only: a sign, spaces or separators throw, and a value
		// above long.MaxValue overflows.
		return string.IsNullOrEmpty(value) ? null : new RandomSequence(long.Parse(value, NumberStyles.None, CultureInfo.InvariantCulture));
	}

	public string Format()
	{
		// Invariant culture, so Parse reads back exactly what Format writes, e.g. 123456 and
		// "123456".
		return Value.ToString(CultureInfo.InvariantCulture);
	}

	public bool Equals(RandomSequence? other)
	{
		// Equal by Value alone; null never equals.
		return other != null && other.Value == Value;
	}

	public override bool Equals(object? obj)
	{
		return Equals(obj as RandomSequence);
	}

	public override int GetHashCode()
	{
		return Value.GetHashCode();
	}

	public override string ToString()
	{
		return Format();
	}
}

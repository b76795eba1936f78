using System.Globalization;

namespace Oblatix.ManicTime.Shared;

/// <summary>The version of a stored document: a random value, replaced by a new one on every save.</summary>
public readonly record struct RandomSequence(long Value)
{
	/// <summary>The sequence a stored timestamp names; the empty sequence when there is none.</summary>
	public static RandomSequence Parse(string? value)
	{
		return string.IsNullOrEmpty(value) ? default : new RandomSequence(long.Parse(value, NumberStyles.HexNumber, CultureInfo.InvariantCulture));
	}

	public RandomSequence Next()
	{
		long next;
		do
		{
			next = Random.Shared.NextInt64();
		}
		while (next == Value || next == 0);

		return new RandomSequence(next);
	}

	public string Format()
	{
		return Value.ToString("x16", CultureInfo.InvariantCulture);
	}
}

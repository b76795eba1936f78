namespace Oblatix.ManicTime.Shared;

public static class RandomSequenceExtensions
{
	private const long MaxStart = 1L << 48;
	private const int MaxStep = 1 << 16;

	/// <summary>
	/// The stamp after this one, or a random first stamp for an item not saved yet (null), as in
	/// <c>RandomSequence.Parse(timestamp).Next().Format()</c>.
	/// </summary>
	public static RandomSequence Next(this RandomSequence? sequence)
	{
		// A first stamp lies from 1 below 2^48; each step adds 1 to 65535, and checked makes
		// overflow throw instead of wrapping.
		return sequence == null
			? new RandomSequence(Random.Shared.NextInt64(1, MaxStart))
			: new RandomSequence(checked(sequence.Value + Random.Shared.Next(1, MaxStep)));
	}
}

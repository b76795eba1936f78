using System.Collections.Concurrent;

namespace Oblatix.ManicTime.Shared;

public static class ConcurrentDictionaryExtensions
{
	/// <summary>Removes each of <paramref name="items"/> that is still in the dictionary with the same value.</summary>
	public static void RemoveRange<TKey, TValue>(this ConcurrentDictionary<TKey, TValue> dictionary, IEnumerable<KeyValuePair<TKey, TValue>> items)
		where TKey : notnull
	{
		// The items are copied first so they may be a live view of this same dictionary while
		// entries are removed.
		foreach (var item in items.ToArray())
		{
			dictionary.TryRemove(item);
		}
	}
}

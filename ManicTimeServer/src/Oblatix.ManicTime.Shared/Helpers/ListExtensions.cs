namespace Oblatix.ManicTime.Shared.Helpers;

public static class ListExtensions
{
	/// <summary>Removes each of <paramref name="items"/> from the list (its first occurrence).</summary>
	public static void RemoveRange<T>(this List<T> list, IEnumerable<T> items)
	{
		// Copied first, so items may be a query over this same list. Items not in the list are
		// passed over.
		foreach (var item in items.ToArray())
		{
			list.Remove(item);
		}
	}
}

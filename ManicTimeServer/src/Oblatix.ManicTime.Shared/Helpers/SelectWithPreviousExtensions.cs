namespace Oblatix.ManicTime.Shared.Helpers;

public static class SelectWithPreviousExtensions
{
	/// <summary>For each item after the first, <paramref name="selector"/> of the item before it and the item.</summary>
	public static IEnumerable<TResult> SelectWithPrevious<T, TResult>(this IEnumerable<T> items, Func<T, T, TResult> selector)
	{
		// A flag rather than a default-value check, so default-valued items still pair. Fewer than
		// two items give nothing.
		var first = true;
		T previous = default!;
		foreach (var item in items)
		{
			if (!first)
			{
				yield return selector(previous, item);
			}

			previous = item;
			first = false;
		}
	}
}

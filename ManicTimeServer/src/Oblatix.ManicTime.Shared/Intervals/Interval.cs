namespace Oblatix.ManicTime.Shared.Intervals;

/// <summary>A span from <see cref="Start"/> to <see cref="End"/> (end not included).</summary>
public record Interval<T>(T Start, T End) where T : IComparable<T>
{
	public bool Intersects(Interval<T> other)
	{
		// The end is not included, so spans that only touch, such as [0,5) and [5,10), do not
		// intersect.
		return Start.CompareTo(other.End) < 0 && other.Start.CompareTo(End) < 0;
	}
}

public static class Interval
{
	public static Interval<T> Create<T>(T start, T end) where T : IComparable<T>
	{
		return new Interval<T>(start, end);
	}

	/// <summary>What is left of the span from <paramref name="start"/> to <paramref name="end"/> after cutting the intervals out of it, in order.</summary>
	public static List<Interval<T>> Subtract<T>(T start, T end, IEnumerable<Interval<T>> intervals) where T : IComparable<T>
	{
		var parts = new List<Interval<T>> { new(start, end) };
		foreach (var cut in intervals)
		{
			// A cut splits each part it hits into what lies before it and after it, and empty
			// pieces are dropped: 0–10 less 3–5 gives 0–3 and 5–10.
			parts = parts.SelectMany(a => !a.Intersects(cut)
					? new[] { a }
					: new[] { new Interval<T>(a.Start, cut.Start), new Interval<T>(cut.End, a.End) }.Where(b => b.Start.CompareTo(b.End) < 0))
				.ToList();
		}

		return parts;
	}

	/// <summary>The intervals joined where they overlap or touch, in order.</summary>
	public static List<Interval<T>> JoinIntervals<T>(this IEnumerable<Interval<T>> intervals) where T : IComparable<T>
	{
		var result = new List<Interval<T>>();
		foreach (var interval in intervals.OrderBy(a => a.Start))
		{
			// Touching counts as overlapping: [0,5), [5,8) and [10,12) join into [0,8) and
			// [10,12).
			if (result.Count > 0 && interval.Start.CompareTo(result[^1].End) <= 0)
			{
				// An interval that lies inside the last one leaves that one as it is.
				if (interval.End.CompareTo(result[^1].End) > 0)
				{
					result[^1] = result[^1] with { End = interval.End };
				}
			}
			else
			{
				result.Add(interval);
			}
		}

		return result;
	}
}

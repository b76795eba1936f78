using System.Collections.Concurrent;
using System.Linq;
using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Shared.Profiling;

/// <summary>Sums the time of each profiled task; on stop the busiest tasks are written to the application log.</summary>
public static class ProfilerController
{
	private static readonly ConcurrentDictionary<string, (int Count, TimeSpan Total)> _tasks = new();

	internal static void Add(string name, TimeSpan elapsed)
	{
		// The first call for a name counts one; later calls add to count and total without losing
		// updates.
		_tasks.AddOrUpdate(name, (1, elapsed), (_, a) => (a.Count + 1, a.Total + elapsed));
	}

	public static void Stop(Func<TimeSpan> getAppTime)
	{
		ApplicationLog.WriteInfo($"Application time: {getAppTime()}");
		// Only the ten tasks with the largest total are logged; the totals are then cleared, so
		// the next Stop starts afresh.
		foreach (var task in _tasks.OrderByDescending(a => a.Value.Total).Take(10))
		{
			ApplicationLog.WriteInfo($"Profiler {task.Key}: {task.Value.Count} calls, {task.Value.Total.TotalMilliseconds:0} ms");
		}

		_tasks.Clear();
	}
}

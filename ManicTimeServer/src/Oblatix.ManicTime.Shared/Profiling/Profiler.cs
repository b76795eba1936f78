/*
 * Each Task or NewTask call starts a stopwatch that runs until the returned object is disposed;
 * both create the same kind of timer. Disposing it adds the elapsed time to ProfilerController's
 * totals under the task's name.
 */
using System.Diagnostics;
using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Shared.Profiling;

/// <summary>Measures named tasks; a task slower than <see cref="SlowTaskThreshold"/> is written to the application log.</summary>
public static class Profiler
{
	public static TimeSpan SlowTaskThreshold { get; set; } = TimeSpan.FromSeconds(5);

	public static IDisposable Task(string name)
	{
		return new ProfilerTask(name);
	}

	public static IDisposable NewTask(string name)
	{
		return new ProfilerTask(name);
	}

	public static void Error(Exception exception, string message)
	{
		// Appends the exception's text after the message, separated by a space; nothing is timed
		// here.
		ApplicationLog.WriteError(message + " " + exception);
	}

	private sealed class ProfilerTask : IDisposable
	{
		private readonly string _name;
		private readonly Stopwatch _stopwatch = Stopwatch.StartNew();

		public ProfilerTask(string name)
		{
			_name = name;
		}

		public void Dispose()
		{
			_stopwatch.Stop();
			ProfilerController.Add(_name, _stopwatch.Elapsed);
			// The comparison is strict, so a task that takes exactly the threshold is not logged.
			if (_stopwatch.Elapsed > SlowTaskThreshold)
			{
				ApplicationLog.WriteInfo($"Slow task {_name}: {_stopwatch.Elapsed.TotalMilliseconds:0} ms");
			}
		}
	}
}

namespace Oblatix.ManicTime.Shared.Timelines.Locking;

/// <summary>A timeline locked for update (<see cref="TimelineLockService"/>) as it was read under the lock; disposing it unlocks it.</summary>
public sealed class TimelineLock : IDisposable
{
	/// <summary>
	/// This is the releaser from TimelineLockService. It releases only once, so disposing twice
	/// does not unlock twice.
	/// </summary>
	private readonly IDisposable _lock;

	public TimelineLock(Timeline timeline, IDisposable timelineLock)
	{
		Timeline = timeline;
		_lock = timelineLock;
	}

	public Timeline Timeline { get; }

	public void Dispose()
	{
		_lock.Dispose();
	}
}

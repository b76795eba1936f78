using System.Collections.Concurrent;
using Oblatix.ManicTime.Shared.AsyncHelpers;

namespace Oblatix.ManicTime.Shared.Timelines.Locking;

/// <summary>One update of a timeline at a time: an update waits for the one going on, up to a timeout (then a <see cref="TimeoutException"/>).</summary>
public class TimelineLockService
{
	private readonly ITimelineService _timelineService;
	private readonly AsyncLockWithKey _locks = new(false);
	/// <summary>
	/// Holds the keys whose lock is taken, for IsTimelineLocked; only the keys matter, not the
	/// values.
	/// </summary>
	private readonly ConcurrentDictionary<string, bool> _lockedTimelineKeys = new();

	public TimelineLockService(ITimelineService timelineService)
	{
		_timelineService = timelineService;
	}

	/// <summary>Whether an update of the timeline is going on.</summary>
	public bool IsTimelineLocked(string timelineKey)
	{
		// This only shows the moment of the call: the lock can be taken or released right after
		// it.
		return _lockedTimelineKeys.ContainsKey(timelineKey);
	}

	public async Task<IDisposable> LockTimelineForUpdateAsync(string timelineKey, TimeSpan timeout, CancellationToken cancellationToken)
	{
		// The linked source is cancelled by the caller's token or by the timeout, whichever comes
		// first.
		using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
		timeoutSource.CancelAfter(timeout);
		IDisposable timelineLock;
		try
		{
			timelineLock = await _locks.LockAsync(timelineKey, timeoutSource.Token).ConfigureAwait(false);
		}
		catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
		{
			// Only the timeout becomes a TimeoutException; the caller's own cancellation leaves as
			// OperationCanceledException.
			throw new TimeoutException($"Timeline '{timelineKey}' is locked for update.");
		}

		// The key is marked only once the lock is held.
		_lockedTimelineKeys[timelineKey] = true;
		return new Releaser(() =>
		{
			// The mark is removed before the lock is released. In the other order, the next holder
			// could set its mark first and then lose it here.
			_lockedTimelineKeys.TryRemove(timelineKey, out _);
			timelineLock.Dispose();
		});
	}

	/// <summary>Locks the timeline for update and reads it as it is under the lock; a <see cref="TimelineNotFoundException"/> when there is none.</summary>
	public async Task<TimelineLock> LockAndGetTimelineForUpdateAsync(string timelineKey, TimeSpan timeout, CancellationToken cancellationToken)
	{
		var timelineLock = await LockTimelineForUpdateAsync(timelineKey, timeout, cancellationToken).ConfigureAwait(false);
		try
		{
			var timeline = await _timelineService.GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false)
				?? throw new TimelineNotFoundException(timelineKey);
			return new TimelineLock(timeline, timelineLock);
		}
		catch
		{
			// When the read fails or finds no timeline, the lock is released before the exception
			// leaves, so the key is not left locked.
			timelineLock.Dispose();
			throw;
		}
	}

	private sealed class Releaser : IDisposable
	{
		private Action? _release;

		public Releaser(Action release)
		{
			_release = release;
		}

		public void Dispose()
		{
			// Exchange makes the release run once, even when Dispose is called twice or from two
			// threads.
			Interlocked.Exchange(ref _release, null)?.Invoke();
		}
	}
}

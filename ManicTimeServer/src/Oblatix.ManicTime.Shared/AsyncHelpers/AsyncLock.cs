/*
 * Provides awaitable mutual exclusion with a one-slot SemaphoreSlim: LockAsync waits for the slot
 * and returns a handle whose Dispose frees it.
 */
namespace Oblatix.ManicTime.Shared.AsyncHelpers;

/// <summary>A lock that can be awaited: <c>using (await _lock.LockAsync(ct)) { ... }</c>.</summary>
public sealed class AsyncLock : IDisposable
{
	private readonly SemaphoreSlim _semaphore = new(1, 1);

	public async Task<IDisposable> LockAsync(CancellationToken cancellationToken)
	{
		// A cancelled wait throws and leaves no slot held.
		await _semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
		return new Releaser(_semaphore);
	}

	public void Dispose()
	{
		_semaphore.Dispose();
	}

	private sealed class Releaser : IDisposable
	{
		private SemaphoreSlim? _semaphore;

		public Releaser(SemaphoreSlim semaphore)
		{
			_semaphore = semaphore;
		}

		public void Dispose()
		{
			// Exchanging the field for null means a second Dispose of the same handle releases
			// nothing.
			Interlocked.Exchange(ref _semaphore, null)?.Release();
		}
	}
}

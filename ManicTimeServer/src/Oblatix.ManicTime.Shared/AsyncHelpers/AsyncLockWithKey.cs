/*
 * Keeps one one-slot semaphore per key in a dictionary guarded by a plain lock, together with a
 * count of callers that are waiting for it or holding it. LockAsync raises the count before
 * awaiting. Leave lowers it after a release or a failed wait, and when the count reaches zero it
 * removes the entry and disposes its semaphore.
 */
namespace Oblatix.ManicTime.Shared.AsyncHelpers;

/// <summary>One awaitable lock a key: callers with the same key wait for each other, other keys go on.</summary>
public sealed class AsyncLockWithKey
{
	private readonly Dictionary<string, Entry> _entries;

	public AsyncLockWithKey(bool ignoreCase)
	{
		// With ignoreCase, "Abc" and "ABC" share one lock.
		_entries = new Dictionary<string, Entry>(ignoreCase ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
	}

	public async Task<IDisposable> LockAsync(string key, CancellationToken cancellationToken)
	{
		Entry entry;
		lock (_entries)
		{
			if (!_entries.TryGetValue(key, out entry!))
			{
				entry = new Entry();
				_entries.Add(key, entry);
			}

			// Counting before the await stops Leave from removing an entry that this caller is
			// about to wait on.
			entry.Users++;
		}

		try
		{
			await entry.Semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
		}
		catch
		{
			// A failed or cancelled wait never got the slot, so only the count is taken back.
			Leave(key, entry);
			throw;
		}

		return new Releaser(this, key, entry);
	}

	private void Leave(string key, Entry entry)
	{
		lock (_entries)
		{
			entry.Users--;
			if (entry.Users == 0)
			{
				_entries.Remove(key);
				entry.Semaphore.Dispose();
			}
		}
	}

	private sealed class Entry
	{
		public SemaphoreSlim Semaphore { get; } = new(1, 1);

		public int Users { get; set; }
	}

	private sealed class Releaser : IDisposable
	{
		private readonly AsyncLockWithKey _owner;
		private readonly string _key;
		private Entry? _entry;

		public Releaser(AsyncLockWithKey owner, string key, Entry entry)
		{
			_owner = owner;
			_key = key;
			_entry = entry;
		}

		public void Dispose()
		{
			var entry = Interlocked.Exchange(ref _entry, null);
			if (entry != null)
			{
				// Release must come before Leave, because Leave disposes the semaphore when this
				// handle was its last user.
				entry.Semaphore.Release();
				_owner.Leave(_key, entry);
			}
		}
	}
}

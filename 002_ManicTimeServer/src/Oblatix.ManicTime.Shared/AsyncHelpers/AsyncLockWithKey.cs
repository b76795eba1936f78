namespace Oblatix.ManicTime.Shared.AsyncHelpers;

/// <summary>One awaitable lock per key; a key's lock is dropped when nobody holds or waits for it.</summary>
public class AsyncLockWithKey
{
	private readonly Dictionary<string, Entry> _entries;

	public AsyncLockWithKey(bool ignoreCase)
	{
		_entries = new Dictionary<string, Entry>(ignoreCase ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
	}

	public async Task<IDisposable> LockAsync(string key, CancellationToken cancellationToken = default)
	{
		Entry entry;
		lock (_entries)
		{
			if (!_entries.TryGetValue(key, out entry!))
			{
				_entries[key] = entry = new Entry();
			}

			entry.Count++;
		}

		try
		{
			await entry.Semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
		}
		catch
		{
			Leave(key, entry, false);
			throw;
		}

		return new Releaser(() => Leave(key, entry, true));
	}

	private void Leave(string key, Entry entry, bool release)
	{
		lock (_entries)
		{
			if (--entry.Count == 0)
			{
				_entries.Remove(key);
			}
		}

		if (release)
		{
			entry.Semaphore.Release();
		}
	}

	private sealed class Entry
	{
		public SemaphoreSlim Semaphore { get; } = new(1, 1);

		public int Count { get; set; }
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
			Interlocked.Exchange(ref _release, null)?.Invoke();
		}
	}
}
